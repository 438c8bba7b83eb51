/*
 * Exposes the agent's components over HTTP. Listing and single lookup read straight from the
 * component storage. Start and stop first look the component up, answer 404 when it is absent, and
 * then pass it to the component manager.
 */
using Agent.API.Filters;
using Agent.Components;
using Agent.Generic;
using log4net;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Agent.API.Controllers
{
    [RoutePrefix("api/components")]
    public class ComponentsController : ApiController
    {
        private readonly ILog _logger;
        private IStorage<Component> _componentStorage;
        private ComponentManager _componentManager;

        public ComponentsController(IStorage<Component> componentStorage, ComponentManager componentManager, ILog logger)
        {
            _componentStorage = componentStorage;
            _componentManager = componentManager;
            _logger = logger;
        }

        [HttpGet, Route("")]
        public IEnumerable<Component> GetAllComponents()
        {
            return _componentStorage.GetAll();
        }

        /// <summary>
        /// There is no null check here because NullFilter runs after the action and turns a null
        /// lookup result into a 404.
        /// </summary>
        [HttpGet, Route("{id}"), NullFilter]
        public Component GetComponent(string id)
        {
            return _componentStorage.GetById(id);
        }

        [HttpPost, Route("{id}/start")]
        public string Start(string id)
        {
            var component = _componentStorage.GetById(id);

            // The lookup is checked before logging because component.Id is read next and the
            // manager needs a real instance.
            if (component == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);

            _logger.InfoFormat("Start component '{0}'", component.Id);
            _componentManager.StartComponent(component);
            // The manager only schedules process starts, so the reply confirms scheduling, not
            // that the processes are running.
            return "Component has been scheduled for launching";
        }

        [HttpPost, Route("{id}/stop")]
        public string Stop(string id)
        {
            var component = _componentStorage.GetById(id);

            if (component == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);

            _logger.InfoFormat("Stop component '{0}'", component.Id);
            _componentManager.StopComponent(component);
            return "Component has been scheduled for stopping";
        }
    }
}

/*
 * Read-only HTTP view of the processes held in the shared process storage: GET api/processes lists
 * them all and GET api/processes/{id} returns one, serialized according to the JsonIgnore marks on
 * ManagedProcess.
 */
using Agent.API.Filters;
using Agent.Generic;
using Agent.Processes;
using System.Collections.Generic;
using System.Web.Http;

namespace Agent.API.Controllers
{
    [RoutePrefix("api/processes")]
    public class ProcessesController : ApiController
    {
        private IStorage<ManagedProcess> _processStorage;
        private ProcessManager _processManager;
        public ProcessesController(IStorage<ManagedProcess> processStorage, ProcessManager processManager)
        {
            _processStorage = processStorage;
            _processManager = processManager;
        }

        [HttpGet()]
        [Route("")]
        public IEnumerable<ManagedProcess> GetAllProcesses()
        {
            // GetAll returns a copied list, so the response is a snapshot that processes added
            // during serialization do not change.
            return _processStorage.GetAll();
        }


        [HttpGet()]
        [NullFilter]
        [Route("{id}")]
        public ManagedProcess GetProcess(string id)
        {
            // For an unknown id GetById returns null, and that null result is what NullFilter
            // receives.
            return _processStorage.GetById(id);
        }
    }
}

/*
 * Exposes the agent's control endpoints under api/agent. Each action logs, checks AgentConfig
 * where needed, passes the work to AgentService and returns a short status text. Requests that
 * AgentConfig does not allow are rejected with HTTP 405 and a text body: starting server
 * components that are not installed, or installing them outside the Dev environment. The
 * always-running flag for server components is read and written directly on the AgentConfig
 * object, with no call into AgentService.
 */
using Agent.Processes;
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Agent.API.Controllers
{
    [RoutePrefix("api/agent")]
    public class AgentController : ApiController
    {
        private readonly ILog _logger;

        private AgentService _agentService;
        private AgentConfig _agentConfig;
        /// <summary>
        /// AgentService is registered as a container singleton, so every controller Web API creates
        /// for a request shares the same service.
        /// </summary>
        public AgentController(AgentService agentService, AgentConfig agentConfig, ILog logger)
        {
            _agentService = agentService;
            _agentConfig = agentConfig;
            _logger = logger;
        }

        [Route("stop")]
        [HttpPost()]
        public string Stop()
        {
            _logger.Info("Stop agent");
            // The reply only reports that StopAgent was called; the controller neither waits for
            // nor checks any outcome.
            _agentService.StopAgent();

            return "Agent has been scheduled to stop";
        }

        [HttpPost()]
        [Route("start/server")]
        public string StartServer()
        {
            _logger.Info("Start agent Server components");

            // HasServer gates the start; without it the request goes to the else branch and ends
            // in a 405 instead of a string.
            if (_agentConfig.HasServer)
            {
                _agentService.StartServer();
                return "Agent Server components has been scheduled to start";
            }
            else
            {
                _logger.Warn("Server components are not installed");

                var resp = new HttpResponseMessage(HttpStatusCode.MethodNotAllowed)
                {
                    Content = new StringContent("Server components are not installed")

                };
                // HttpResponseException makes Web API send resp as it is, so the caller gets
                // status 405 with the plain-text message rather than a serialized string.
                throw new HttpResponseException(resp);
            }
        }

        [Route("start/dev")]
        [HttpPost()]
        public string StartDev()
        {
            _logger.Info("Start agent Dev components");

            _agentService.StartDev();
            return "Agent Dev components has been scheduled to start";
        }

        [Route("install/server")]
        [HttpPost()]
        public string InstallServer()
        {
            _logger.Info("Start Server components installation");
            // Installation is allowed only while the configured environment is Dev; any other
            // value is treated as server components already being present and gets a 405.
            if (_agentConfig.Environment == EnvironmentType.Dev)
            {
                _agentService.InstallServer();
                return "Agent started server components installation";
            }
            else
            {
                _logger.Warn("Server components were already installed");
                var resp = new HttpResponseMessage(HttpStatusCode.MethodNotAllowed)
                {
                    Content = new StringContent("Server components were already installed")

                };
                throw new HttpResponseException(resp);
            }
        }

        /// <summary>
        /// alwaysRunning is a simple type, so Web API binds it from the query string, e.g. POST
        /// api/agent/server?alwaysRunning=true.
        /// </summary>
        [Route("server")]
        [HttpPost()]
        public bool SetServerAlwaysRunning(bool alwaysRunning)
        {
            _logger.InfoFormat("Set server components always running to '{0}'", alwaysRunning);
  
            // agent config
            _agentConfig.ServerAlwaysRunning = alwaysRunning;

            // The value is read back from AgentConfig instead of echoing the argument, so the
            // response shows what the config holds after the set.
            return _agentConfig.ServerAlwaysRunning;
        }

        [Route("server/alwaysRunning")]
        [HttpGet()]
        public bool GetServerAlwaysRunning()
        {
            return _agentConfig.ServerAlwaysRunning;
        }
    }
}

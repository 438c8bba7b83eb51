/*
 * Runs the agent's main loop and decides which component groups to start. A local start always
 * schedules the vault process, dev components start on request, and server components start when
 * the configuration has the server flag and either the start type or the autorun setting asks for
 * them. Run blocks and polls every 100 ms until nothing keeps the agent alive. A start can also be
 * forwarded to an already running agent through its HTTP API.
 */
using Agent.Components;
using Agent.Processes;
using Agent.Util;
using log4net;
using System.Threading.Tasks;

namespace Agent
{
    public class AgentService
    {
        /// <summary>
        /// Set by Run and cleared by StopAgent or by the end of the loop; StartDev and StartServer
        /// refuse to act while it is false.
        /// </summary>
        private bool _agentRunning;

        private readonly ILog _logger;
        private readonly StudioWatcher _studioWatcher;
        private readonly ComponentManager _componentManager;
        private readonly ProcessManager _processManager;
        private readonly AgentConfig _agentConfig;

        public delegate void AgentEventHandler(AgentEventType agentEventType);

        public event AgentEventHandler AgentEvent;

        public AgentService(ILog logger, AgentConfig agentConfig, StudioWatcher studioWatcher, ComponentManager componentManager, ProcessManager processManager)
        {
            _logger = logger;
            _agentConfig = agentConfig;
            _studioWatcher = studioWatcher;
            _componentManager = componentManager;
            _processManager = processManager;
        }

        public void StopAgent()
        {
            _agentRunning = false;
        }

        public void Run(StartType startType)
        {
            if (_agentRunning)
            {
                _logger.Warn("Agent is already running");
                return;
            }

            // Set before Start so that StartDev and StartServer, which check this flag, accept the
            // request.
            _agentRunning = true;
            Start(startType);
            OnAgentEvent(AgentEventType.Start);

            // With StartType.None the loop runs until StopAgent is called; otherwise it ends only
            // when the watcher reports not running and no component is marked started.
            while (_agentRunning && (startType == StartType.None || _studioWatcher.IsRunning || _componentManager.HasStartedComponent()))
            {
                Task.Delay(100).Wait();
            }

            // Stop is raised before the components are stopped, so listeners such as the tray icon
            // react first.
            _agentRunning = false;
            OnAgentEvent(AgentEventType.Stop);
            Stop();
        }

        public void Start(StartType startType, bool remoteStart = false)
        {
            // The vault is scheduled even for StartType.None; a remote start skips it.
            if (!remoteStart)
            {
                _processManager.ScheduleStartProcess("vault");
            }

            if (startType == StartType.None)
            {
                return;
            }

            if (startType.HasFlag(StartType.Dev))
            {
                if (remoteStart)
                {
                    RemoteStart("dev");
                }
                else
                {
                    StartDev();
                }
            }

            if (_agentConfig.HasServer)
            {
                if (startType.HasFlag(StartType.Server) || _agentConfig.ServerAlwaysRunning)
                {
                    if (remoteStart)
                    {
                        RemoteStart("server");
                    }
                    else
                    {
                        StartServer();
                    }
                }
            }
        }

        public void Stop()
        {
            _componentManager.StopComponents();
        }

        public void InstallServer()
        {
            InstallerUtil.StartInstallServerComponents();
        }

        public void StartDev()
        {
            if (_agentRunning)
            {
                _logger.Info("Start Dev components");
                _componentManager.StartComponent("devbot");
                _componentManager.StartComponent("ocr");
                // StopDev is handed to the watcher as its callback, so the watcher rather than a
                // caller triggers the dev stop.
                _studioWatcher.StartWatch(StopDev);
                OnAgentEvent(AgentEventType.StartDev);
            }
            else
            {
                _logger.Warn("Cannot start Dev components, because Agent is not running");
            }
        }

        private void StopDev()
        {
            _logger.Info("Stop Dev components");
            _componentManager.StopComponent("devbot");
            _componentManager.StopComponent("ocr");
            OnAgentEvent(AgentEventType.StopDev);
        }

        public void StartServer()
        {
            if (_agentRunning)
            {
                _logger.Info("Start Server components");
                _componentManager.StartComponent("server");
            }
            else
            {
                _logger.Warn("Cannot start Server components, because Agent is not running");
            }
        }

        private void StopServer()
        {
            _logger.Info("Stop Server components");
            _componentManager.StopComponent("server");
        }

        private void RemoteStart(string id)
        {
            _logger.InfoFormat("Start {0} components through Agent API", id);
            // Posts to the configured API port with path /api/agent/start/ followed by the id,
            // e.g. the id dev gives /api/agent/start/dev.
            WebUtils.SendPostRequest(_agentConfig.ApiPort, "/api/agent/start/" + id);
        }

        private void OnAgentEvent(AgentEventType agentEventType)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot cause a NullReferenceException.
            var handler = AgentEvent;
            if (handler != null)
            {
                handler(agentEventType);
            }
        }
    }
}

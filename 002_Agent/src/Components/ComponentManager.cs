/*
 * Tracks which components are started and turns component starts and stops into process start and
 * stop requests on the process manager. Every state change goes through one static lock. A process
 * is stopped only when no other started component lists a process with the same id, so a shared
 * process keeps running until its last user stops.
 */
using Agent.Generic;
using Agent.Processes;
using log4net;
using System;
using System.Linq;

namespace Agent.Components
{
    public class ComponentManager
    {
        private readonly ILog _logger;

        private readonly IStorage<Component> _componentStorage;

        private ProcessManager _processManager;

        /// <summary>
        /// Static, so all ComponentManager instances share it; Monitor locks are reentrant, which
        /// lets LaunchComponents call StartComponent while holding it.
        /// </summary>
        private static object _lockObject = new object();

        public ComponentManager(IStorage<Component> componentStorage, ProcessManager processManager, ILog logger)
        {
            _componentStorage = componentStorage;
            _processManager = processManager;
            _logger = logger;
        }

        public bool HasStartedComponent()
        {
            lock (_lockObject)
            {
                return _componentStorage.GetAll().Any(c => c.Started);
            }
        }

        public void LaunchComponents()
        {
            lock (_lockObject)
            {
                _logger.Info("Launch all components");
                // The process manager is launched before any process is scheduled on it.
                _processManager.LaunchProcessManager();

                var startupComponents = _componentStorage.GetAll().Where(p => p.Startup);
                foreach (var component in startupComponents)
                {
                    StartComponent(component);
                }
            }
        }

        public void StopComponents()
        {
            lock (_lockObject)
            {
                _logger.Info("Stop all components");
                // The process manager is stopped as a whole, so the flags are cleared without
                // scheduling per-process stops.
                _processManager.StopProcessManager();

                foreach (var component in _componentStorage.GetAll())
                {
                    component.Started = false;
                }
            }
        }

        public void StartComponent(string componentId)
        {
            // The lookup runs outside the lock, and an unknown id throws before any state changes.
            var component = _componentStorage.GetById(componentId);
            if (component == null)
                throw new Exception("Component with id=" + componentId + " should exist");
            StartComponent(component);
        }

        public void StartComponent(Component component)
        {
            lock (_lockObject)
            {
                _logger.InfoFormat("Start component '{0}'", component.Id);
                // Marked started before scheduling, so HasStartedComponent and the shared-process
                // check see it at once.
                component.Started = true;

                foreach (var process in component.Processes)
                {
                    _processManager.ScheduleStartProcess(process);
                }
            }
        }

        public void StopComponent(string componentId)
        {
            var component = _componentStorage.GetById(componentId);
            if (component == null)
                throw new Exception("Component with id=" + componentId + " should exist");
            StopComponent(component);
        }

        public void StopComponent(Component component)
        {
            lock (_lockObject)
            {
                _logger.InfoFormat("Stop component '{0}'", component.Id);
                // Cleared first so that IsRunForAnotherComponent does not count this component as
                // a user of its own processes.
                component.Started = false;

                foreach (var process in component.Processes)
                {
                    if (!IsRunForAnotherComponent(process))
                    {
                        _processManager.ScheduleStopProcess(process);
                    }
                    else
                    {
                        _logger.InfoFormat("Process '{0}' is shared with another started component", process.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Called within StopComponent's lock and matches by process id, not instance; if started
        /// components A and B both list process p and A stops, p is not scheduled to stop.
        /// </summary>
        private bool IsRunForAnotherComponent(ManagedProcess process)
        {
            return _componentStorage.GetAll().Any(c => c.Started && c.Processes.Any(p => p.Id == process.Id));
        }
    }
}

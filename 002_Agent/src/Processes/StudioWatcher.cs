/*
 * Starts one managed process and calls a callback once it has stopped running. Init must run
 * before StartWatch or IsRunning, because both use the process it sets. The container registers
 * this class as a singleton, so all users share the watched process.
 */
using System;
using System.Threading.Tasks;
using log4net;

namespace Agent.Processes
{
    public class StudioWatcher
    {
        private readonly ILog _logger;

        private ManagedProcess _studioProcess;
        public bool IsRunning => _studioProcess.IsRunning;

        public StudioWatcher(ILog logger)
        {
            _logger = logger;
        }

        public StudioWatcher Init(ManagedProcess process)
        {
            _studioProcess = process;
            return this;
        }

        public void StartWatch(Action endAction)
        {
            try
            {
                // If the process is already running, the method returns before any wait task is
                // created, so endAction is not called for that request.
                if (_studioProcess.IsRunning)
                {
                    _logger.WarnFormat("Watching process '{0}' is already running.", _studioProcess.Id);
                    return;
                }
                else
                {
                    _logger.InfoFormat("Start watching process '{0}'.", _studioProcess.Id);
                    _studioProcess.LaunchProcess();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Start watching process error", e);
            }

            // Runs even when the launch threw: IsRunning is then false, the loop ends at once and
            // endAction is called. Polling is every second, so for an auto-restart process the
            // callback can fire in the gap before the restart watcher relaunches it.
            Task.Run(() =>
            {
                while (_studioProcess.IsRunning)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }).ContinueWith(t =>
            {
                // ContinueWith with default options runs whatever the earlier task's outcome, so
                // the log and endAction follow even a faulted task.
                _logger.InfoFormat("Watched process '{0}' is finished.", _studioProcess.Id);
            }).ContinueWith(t =>
            {
                endAction();
            });
        }
    }
}

/*
 * Serializes start and stop requests for managed processes through a FIFO queue drained by one
 * background task. Callers only enqueue. The loop dequeues each action, looks the process up by id
 * in the shared storage and calls its LaunchProcess or ShutdownProcess, so a slow launch delays
 * every action behind it. StopProcessManager clears the running flag and shuts down every running
 * process directly; the loop then exits and discards anything still queued. The flag and the lock
 * are static, so all instances share them.
 */
using Agent.Generic;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Processes
{
    public class ProcessManager
    {
        /// <summary>
        /// Static and volatile: the loop reads it without the lock, and it is shared by every
        /// instance, so a second manager's constructor finds it set and only logs a warning.
        /// </summary>
        private static volatile bool _isStarted = false;
        private static object _lockObject = new object();

        /// <summary>
        /// Queue&lt;T&gt; is not thread-safe by itself, so every access goes through _lockObject.
        /// </summary>
        private readonly Queue<ProcessAction> _queue = new Queue<ProcessAction>();

        private readonly IStorage<ManagedProcess> _processStorage;

        private readonly ILog _logger;


        public ProcessManager(IStorage<ManagedProcess> processStorage, ILog logger)
        {
            _processStorage = processStorage;
            _logger = logger;
            
            // _isStarted is set before the background task runs, so actions queued right after
            // construction wait in the queue.
            LaunchProcessManager();
        }

        public void LaunchProcessManager()
        {
            lock (_lockObject)
            {
                if (!_isStarted)
                {
                    _isStarted = true;
                    Task.Run(() => ExecuteProcessManager());
                }
                else
                {
                    _logger.Warn("Process manager is already launched");
                }
            }
        }

        /// <summary>
        /// Stops processes on the caller's thread while holding the lock, so concurrent enqueues
        /// wait until every shutdown has finished.
        /// </summary>
        public void StopProcessManager()
        {
            lock (_lockObject)
            {
                if (_isStarted)
                {
                    _isStarted = false;
                }
                else
                {
                    _logger.Warn("Process manager is already stopped");
                }

                StopProcesses();
            }
        }

        public void ScheduleStartProcess(string id)
        {
            EnqueueAction(new ProcessAction(id, ProcessActionType.START));
        }

        public void ScheduleStartProcess(ManagedProcess process)
        {
            EnqueueAction(new ProcessAction(process.Id, ProcessActionType.START));
        }

        public void ScheduleStopProcess(string id)
        {
            EnqueueAction(new ProcessAction(id, ProcessActionType.STOP));
        }

        public void ScheduleStopProcess(ManagedProcess process)
        {
            EnqueueAction(new ProcessAction(process.Id, ProcessActionType.STOP));
        }

        private void EnqueueAction(ProcessAction action)
        {
            lock (_lockObject)
            {
                // Actions that arrive while the manager is stopped are dropped with an error log,
                // not kept for a later start.
                if (_isStarted)
                {
                    _queue.Enqueue(action);
                }
                else
                {
                    _logger.Error("Process manager is not running");
                }
            }
        }

        private void ExecuteProcessManager()
        {
            ProcessAction action = null;

            // Polls every 10 ms while the queue is empty.
            while (_isStarted)
            {
                int count;
                lock (_lockObject)
                    count = _queue.Count;
                if (count == 0)
                {
                    Thread.Sleep(10); // Небольшая задержка, если в очереди ничего нет
                    continue;
                }

                try
                {
                    lock (_lockObject)
                        action = _queue.Dequeue();

                    // An unknown id throws in the helpers below; the catch logs it together with
                    // the action, and the loop continues with the next one.
                    switch (action.Action)
                    {
                        case ProcessActionType.STOP:
                            ShutdownProcess(action.ProcessId);
                            break;
                        case ProcessActionType.START:
                            LaunchProcess(action.ProcessId);
                            break;
                    }

                    // Reset so that if a later dequeue throws, the catch does not report this
                    // finished action.
                    action = null;
                }
                catch (Exception e)
                {
                    _logger.Error($"Process '{ action?.ProcessId ?? ""}' action '{ action?.Action.ToString() ?? ""}' error", e);
                }
            }

            // Runs once the flag is false, so actions still queued at stop time are discarded.
            lock (_lockObject)
                _queue.Clear();
        }

        private void ShutdownProcess(string processId)
        {

            var process = _processStorage.GetById(processId);
            if (process == null)
            {
                throw new Exception($"Process with id={processId} should exist");
            }

            process.ShutdownProcess();
        }

        private void LaunchProcess(string processId)
        {
            var process = _processStorage.GetById(processId);
            if (process == null)
            {
                throw new Exception($"Process with id={processId} should exist");
            }

            process.LaunchProcess();
        }

        private void StopProcesses()
        {
            // Only processes that report IsRunning are stopped; each failure is logged and the
            // remaining processes are still tried.
            var runningProcesses = _processStorage.GetAll().Where(p => p.IsRunning);
            foreach (var managedProcess in runningProcesses)
            {
                try
                {
                    managedProcess.ShutdownProcess();
                }
                catch (Exception e)
                {
                    _logger.Error("Process stop error", e);
                }
            }
        }
    }
}

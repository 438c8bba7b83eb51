/*
 * Wraps one external program that the agent starts, stops and can restart. Init fixes the command
 * line, directories and environment. LaunchProcess starts the program under a lock and, for
 * auto-restart processes, starts a background watcher that polls and relaunches it a limited
 * number of times. ShutdownProcess disables further restarts and tries a graceful stop: a stop
 * command if StopArguments is set, otherwise Ctrl-C through the Win32 console API. It then kills
 * the remaining process tree with taskkill. Subclasses change behavior by overriding IsRunning,
 * Arguments and the protected LaunchProcess(bool).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Agent.Generic;
using Agent.Util;
using log4net;
using Newtonsoft.Json;

namespace Agent.Processes
{
    public class ManagedProcess: GenericObject
    {
        /// <summary>
        /// Restart budget of one watcher: a fresh launch resets _retries to this value, giving at
        /// most 8 relaunches spaced at least 5 seconds apart.
        /// </summary>
        private const int RETRIES_TO_RESTART = 8;

        protected readonly ILog _logger;

        protected Process _process;


        /// <summary>
        /// Restarts left for the current watcher; ShutdownProcess sets it to 0, which ends the
        /// watcher's loop at its next check.
        /// </summary>
        private int _retries;

        // Only the watcher of the latest start may restart; an older one ends at its next poll.
        private int _watcherGeneration;

        /// <summary>
        /// Guards _process so that a launch and a shutdown, including a watcher's relaunch, do not
        /// interleave.
        /// </summary>
        private readonly object _lockObject = new object();
        protected Dictionary<string, object> _environmentVariables;

        internal const int CTRL_C_EVENT = 0;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        internal static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AttachConsole(uint dwProcessId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        internal static extern bool FreeConsole();

        private delegate bool ConsoleCtrlDelegate(uint CtrlType);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);


        public ManagedProcess(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The container builds the object with only a logger, so this must run before use; it
        /// returns this so creation and setup can be chained. Directory is taken relative to the
        /// agent assembly folder, and WorkingDirectory is its absolute form. An executable starting
        /// with '.' is resolved against WorkingDirectory: '.\bin\app.exe' with Directory 'srv'
        /// becomes srv\bin\app.exe under the assembly folder. Any other name is passed unchanged
        /// for the system to locate.
        /// </summary>
        public ManagedProcess Init(string id, string executable, string arguments, string directory,
                                   bool autoRestart = true, bool visible = false, string stopArguments=null,Dictionary<string, object> environmentVariables = null)
        {
            Id = id;

            // Относительно Server
            Directory = directory;

            // Полный путь
            WorkingDirectory = Path.GetFullPath(Path.Combine(PathUtils.CurrentAssemblyDirectory(), Directory));

            // Может исполняться в отношении к рабочей папке процесса 
            // или поиском по стандартным местам где должно находиться
            Executable = executable.StartsWith(".") ?
                            Path.GetFullPath(Path.Combine(WorkingDirectory, executable)) : executable;

            Arguments = arguments;

            AutoRestart = autoRestart;
            Visible = visible;

            StopArguments = stopArguments;

            _environmentVariables = environmentVariables;

            return this;
        }

        public string Executable { get; private set; }

        public virtual string Arguments { get; private set; }

        public string StopArguments { get; private set; }

        public string Directory { get; private set; }

        [JsonIgnore]
        protected string WorkingDirectory { get; private set; }

        public bool AutoRestart { get; private set; }

        [JsonIgnore]
        public bool Visible { get; private set; }

        /// <summary>
        /// Read-only and excluded from JSON so that environment values do not appear in process
        /// listings; it is null when Init got no dictionary.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyDictionary<string, object> EnvironmentVariables { get { return _environmentVariables; } }


        /// <summary>
        /// Virtual so that subclasses can count the program as running from other evidence than the
        /// launched process handle.
        /// </summary>
        public virtual bool IsRunning => _process != null && !_process.HasExited;

        public void LaunchProcess()
        {
            LaunchProcess(restart: false);
        }

        /// <summary>
        /// Returns false and starts nothing while the previous process is still running. An exited
        /// process is disposed first, so its handle is released before _process is replaced.
        /// </summary>
        protected virtual bool LaunchProcess(bool restart)
        {
            lock (_lockObject)
            {
                if (_process != null)
                {
                    if (IsRunning)
                    {
                        _logger.WarnFormat("Process '{0}' is already running.", Id);
                        return false;
                    }
                    else
                    {
                        _process.Dispose();
                        _process = null;
                    }
                }


                // UseShellExecute must be false for startInfo.EnvironmentVariables to take effect.
                // Arguments is read through the virtual property, so an override can extend the
                // command line.
                var startInfo = new ProcessStartInfo
                {
                    FileName = Executable,
                    Arguments = Arguments,
                    WorkingDirectory = WorkingDirectory,
                    WindowStyle = Visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                    CreateNoWindow = !Visible,
                    UseShellExecute = false
                };

                if (EnvironmentVariables != null)
                    foreach (var key in EnvironmentVariables.Keys)
                    {
                        // Values are stored as their ToString text and replace any inherited
                        // variable of the same name.
                        startInfo.EnvironmentVariables[key] = EnvironmentVariables[key].ToString();
                    }

                _logger.InfoFormat("Process '{0}' starts {1} {2}", Id, startInfo.FileName, startInfo.Arguments);
                _process = Process.Start(startInfo);

                // Если требуется переподнима процесса, то уходим в бесконечное ожидание
                if (AutoRestart && (!restart))
                {
                    // Only a fresh launch resets the budget and starts a watcher. Relaunches made
                    // by the watcher pass restart as true, so they keep the existing watcher and
                    // its shrinking count. Incrementing the generation makes any older watcher
                    // stop at its next check.
                    _retries = RETRIES_TO_RESTART;
                    var generation = ++_watcherGeneration;
                    Task.Run(() => WatchToRestart(generation));
                }

                return true;
            }
        }

        /// <summary>
        /// When no process was launched, this only logs a warning and returns.
        /// </summary>
        public void ShutdownProcess()
        {
            lock (_lockObject)
            {
                if (_process == null)
                {
                    _logger.WarnFormat("Process '{0}' is not running.", Id);
                    return;
                }

                // Выставляем признак, что не требуется переподнята сервиса, если это AutoRestart сервис
                if (AutoRestart)
                    _retries = 0;

                // Graceful stop comes first and taskkill handles whatever is left. Each helper
                // checks IsRunning again, so the kill is skipped once the graceful step has ended
                // the process.
                if (IsRunning)
                {
                    if (StopArguments != null)
                    {
                        ExecuteStopCommand(_process);
                    }
                    else
                    {
                        SendConsoleCtrlC(_process);
                    }

                    ForceKillProcessTreeByPid(_process);
                }

                // Уничтожение объекта
                _process.Dispose();
                // _process is cleared even if the kill failed, so the next LaunchProcess starts a
                // new program instead of reporting the old one as running.
                _process = null;
            }
        }

        private void ExecuteStopCommand(Process process)
        {
            if (!IsRunning)
                return;

            _logger.InfoFormat("Launch stop command '{0} {1}' for process '{2}'.", Executable, StopArguments, Id);
            try
            {
                // The stop command reuses the same executable with StopArguments. It waits up to 3
                // seconds for that command and then up to 3 seconds for the managed process; any
                // failure is only logged, so shutdown goes on to the kill step.
                var startInfo = new ProcessStartInfo(Executable, StopArguments)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = WorkingDirectory
                };

                using (var stopProcess = Process.Start(startInfo))
                    stopProcess.WaitForExit(3000);
                _process.WaitForExit(3000);
            }
            catch (Exception e)
            {
                _logger.Error($"An Error occurred for stop command for process '{Id}'", e);
            }
        }

        /// <summary>
        /// Static because console attachment belongs to the whole agent process, not to one object,
        /// so all instances share one lock in SendConsoleCtrlC.
        /// </summary>
        private static object _staticLockObject = new object();

        private void ForceKillProcessTreeByPid(Process process)
        {
            if (!IsRunning)
                return;
            var pid = process.Id;

            _logger.InfoFormat("Process '{0}' tree stops by parent pid {1}.", Id, pid);
            try
            {
                // /T ends the whole tree started from pid and /F forces it; the wait for taskkill
                // is capped at 3 seconds.
                var startInfo = new ProcessStartInfo("taskkill", "/F /PID " + pid + " /T ")
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var taskkill = Process.Start(startInfo))
                    taskkill.WaitForExit(3000);
            }
            catch (Exception e)
            {
                _logger.Error($"An Error occurred during destroy process '{Id}' tree by parent pid {pid} ", e);
            }
        }

        private void SendConsoleCtrlC(Process process)
        {
            if (!IsRunning)
                return;


            lock (_staticLockObject)
            {
                _logger.InfoFormat("Process '{0}' stops by send a SIGINT (Ctrl-C).", Id, process.Id);

                // AttachConsole joins the target's console. If that fails, the method returns
                // without signaling, and the forced kill that follows does the stopping.
                if (!AttachConsole((uint)process.Id)) return;

                // A null handler added with true makes the agent ignore Ctrl-C, because the event
                // reaches every process on the attached console, the agent included.
                SetConsoleCtrlHandler(null, true);
                try
                {
                    try
                    {
                        // Process group 0 sends the event to all processes that share the console;
                        // the wait gives the program up to 5 seconds to exit on its own.
                        GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0);
                        process.WaitForExit(5000);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"An Error occurred during send a SIGINT (Ctrl-C) to process '{Id}'", e);
                    }
                }
                finally
                {
                    // The console is released and default Ctrl-C handling restored even if
                    // signaling failed, since a process can be attached to only one console and
                    // the next call must attach again.
                    FreeConsole();
                    SetConsoleCtrlHandler(null, false);
                }
            }
        }

        /// <summary>
        /// Polls every 5 seconds and allows at most 8 restarts in total; the counter is not reset
        /// after a successful restart. When it reaches 0, or a later start has its own watcher, the
        /// loop, and so watching, ends.
        /// </summary>
        private void WatchToRestart(int generation)
        {
            while (_retries > 0 && generation == _watcherGeneration)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                if (IsRunning)
                    continue;

                try
                {
                    // The conditions are checked again after the sleep because a shutdown or a
                    // fresh launch may have happened meanwhile; with _retries at 1, a relaunch
                    // leaves 0 and the loop ends after it.
                    if (_retries > 0 && generation == _watcherGeneration)
                    {
                        _retries--;
                        LaunchProcess(restart:true);

                        _logger.InfoFormat("Process '{0}' has {1} retries to restore.", Id, _retries);
                    }
                }
                catch (Exception e)
                {
                    // A failed relaunch is only logged, and it still used up one retry because the
                    // decrement came before LaunchProcess.
                    _logger.Error("Process restart error", e);
                }
            }
        }
    }
}

/*
 * Treats the database server as running while the launched process is alive, or while the
 * postmaster.pid file in data\postgresql under the working directory's parent names a live
 * process. Restart watching and shutdown therefore also follow a server that has outlived its
 * launcher.
 */
using log4net;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Agent.Processes
{
    public class PostgresManagedProcess: ManagedProcess
    {
        public override bool IsRunning => _process != null && (!_process.HasExited || IsPostgresRunning());

        public PostgresManagedProcess(ILog logger):base(logger)
        {
        }

        private bool IsPostgresRunning()
        {
            try 
            {
                // The first line of postmaster.pid is parsed as the pid. A missing file,
                // unparsable text or a pid with no process (GetProcessById throws
                // ArgumentException) all land in the catch and count as not running.
                var pid = int.Parse(File.ReadLines(Path.Combine(WorkingDirectory,@"..\data\postgresql\postmaster.pid")).First());
                Process.GetProcessById(pid);
                return true;
            } 
            catch
            {
                return false;
            }
        }
    }
}

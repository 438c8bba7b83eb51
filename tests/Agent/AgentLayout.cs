/*
 * Shared fixture for the agent's end-to-end tests. Field initializers start Xvfb on the display
 * first. The constructor then runs layout.sh to build the install folder and starts trayer as the
 * notification area. Start rewrites the Environment setting in Agent.exe.config and launches
 * Agent.exe under Mono through AgentRun, which collects its standard output. The other helpers
 * reach the agent through its HTTP API on port 9600 and find programs by scanning /proc.
 * AgentRun.Dispose asks the agent to stop and kills it if it is still running after 15 s.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Tests.Agent
{
    /// <summary>
    /// An install folder laid out by stubs/layout.sh: the built agent with the stand-ins of the
    /// programs it starts, run as its user runs it.
    /// </summary>
    public class AgentLayout : IDisposable
    {
        public const string Api = "http://localhost:9600/api/";
        /// <summary>
        /// Used by Xvfb, by trayer and, through StartInfo, by every program the tests start, so all
        /// of them draw on the same screen.
        /// </summary>
        public const string Display = ":97";

        // A display with a notification area for the agent's tray icon, at its top left corner.
        private readonly Process _xvfb = Process.Start("Xvfb", Display + " -screen 0 640x480x24");
        private Process _trayer;

        /// <summary>
        /// A fixed folder under the temp path, rebuilt by layout.sh each time the fixture is
        /// created and shared by all tests that use the fixture.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agent-tests");
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Api) };

        public AgentLayout()
        {
            Assert.Equal(0, Run("bash", Paths.Stubs + "/layout.sh " + Root).ExitCode);
            var trayer = new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 32 --height 32") { UseShellExecute = false };
            trayer.EnvironmentVariables["DISPLAY"] = Display;
            _trayer = Process.Start(trayer);
        }

        public void ClickTrayIcon()
        {
            // The point 16,16 is the middle of trayer's 32 by 32 area at the top left. xdotool
            // gets DISPLAY through Run, so the click lands on the Xvfb screen.
            Assert.Equal(0, Run("xdotool", "mousemove 16 16 click 1").ExitCode);
        }

        public void Dispose()
        {
            // Only the two display programs are ended here; the install folder under Root stays on
            // disk.
            _trayer.Kill();
            _xvfb.Kill();
        }

        public AgentRun Start(string args = "", string environment = "Dev")
        {
            var configPath = Path.Combine(Root, "Agent", "Agent.exe.config");
            var config = File.ReadAllText(configPath);
            // Sets the value of the Environment key, so "Dev,Server" gives key="Environment"
            // value="Dev,Server". A config without that key is written back unchanged. The file
            // keeps the last value for later tests.
            File.WriteAllText(configPath, System.Text.RegularExpressions.Regex.Replace(config,
                "key=\"Environment\" value=\"[^\"]*\"", "key=\"Environment\" value=\"" + environment + "\""));
            return new AgentRun(this, args);
        }

        /// <summary>
        /// The environment the agent runs in here: the stand-ins first on PATH, the display with
        /// the notification area, and MONO_IOMAP so that Mono takes the agent's backslash paths.
        /// </summary>
        public static ProcessStartInfo StartInfo(string file, string args, string directory = null)
        {
            // A null directory becomes "", which leaves the child in the test process's current
            // directory.
            var startInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = directory ?? "" };
            startInfo.EnvironmentVariables["PATH"] = Paths.Stubs + "/bin:" + startInfo.EnvironmentVariables["PATH"];
            startInfo.EnvironmentVariables["DISPLAY"] = Display;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return startInfo;
        }

        public static Process Run(string file, string args, string directory = null)
        {
            var process = Process.Start(StartInfo(file, args, directory));
            process.WaitForExit();
            return process;
        }

        public string Post(string path)
        {
            var response = Http.PostAsync(path, new StringContent("")).Result;
            // Gives the status code and body as one string, such as "405 Server components are not
            // installed", so tests can compare whole answers. Blocking on Result turns a refused
            // connection into an exception.
            return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
        }

        public string Get(string path)
        {
            var response = Http.GetAsync(path).Result;
            return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
        }

        public bool IsRunning(string processId)
        {
            // A plain substring test on the JSON for one process. An unknown id gives a 404 body
            // without that text, so it reads as not running.
            return Get("processes/" + processId).Contains("\"IsRunning\":true");
        }

        /// <summary>Pids of the running programs whose command line names the file.</summary>
        public static int[] Pids(string file)
        {
            // Keeps the all-digit entries of /proc whose cmdline holds the file text. It drops
            // zombies, whose stat shows state Z right after the parenthesized name. A process that
            // ends during the scan makes the reads throw and is skipped.
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(file) && !File.ReadAllText("/proc/" + n + "/stat").Contains(") Z "); } catch { return false; } })
                .Select(int.Parse).ToArray();
        }
    }

    public class AgentRun : IDisposable
    {
        private readonly AgentLayout _layout;
        private readonly StringBuilder _output = new StringBuilder();
        public readonly Process Process;

        public AgentRun(AgentLayout layout, string args)
        {
            _layout = layout;
            var startInfo = AgentLayout.StartInfo("mono", "Agent.exe " + args, Path.Combine(layout.Root, "Agent"));
            startInfo.RedirectStandardOutput = true;
            Process = Process.Start(startInfo);
            // Output lines arrive on another thread, so appends and reads of Output both take a
            // lock on the builder.
            Process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public bool ApiAnswers()
        {
            // Polls GET processes until it answers 200. Connection errors before the agent listens
            // count as not yet, not as failure.
            return Paths.WaitFor(() => { try { return _layout.Get("processes").StartsWith("200"); } catch { return false; } });
        }

        public void Dispose()
        {
            // Only an agent that is still alive is asked to stop. Errors of that request are
            // ignored because the agent may be shutting down, and after 15000 ms it is killed.
            if (!Process.HasExited)
            {
                try { _layout.Post("agent/stop"); } catch { }
                if (!Process.WaitForExit(15000))
                    Process.Kill();
            }
        }
    }

    /// <summary>
    /// In xUnit, every test class marked [Collection("Agent")] gets this one AgentLayout instance,
    /// and the tests of one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentLayout>
    {
    }
}

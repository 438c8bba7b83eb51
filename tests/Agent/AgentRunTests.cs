using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Agent
{
    [Collection("Agent")]
    public class AgentRunTests
    {
        private readonly AgentLayout _layout;

        public AgentRunTests(AgentLayout layout)
        {
            _layout = layout;
        }

        private bool Started(string componentId)
        {
            // A substring test on the component's JSON; an unknown id gives a 404 body, which
            // reads as not started.
            return _layout.Get("components/" + componentId).Contains("\"Started\":true");
        }

        [Fact]
        public void StartDev_RunsDevComponentsWithUnsealedVault_UntilStudioCloses()
        {
            using (var agent = _layout.Start("dev"))
            {
                Assert.True(agent.ApiAnswers());
                // Every one of the four process ids must report IsRunning in one pass of the
                // check.
                Assert.True(Paths.WaitFor(() => new[] { "vault", "devbot", "ocr", "studio" }.All(_layout.IsRunning)));
                Assert.True(Paths.WaitFor(() => agent.Output.Contains("Process 'vault' start was successfull")));
                Assert.Contains("\"sealed\":false", new System.Net.WebClient().DownloadString("http://127.0.0.1:8200/v1/sys/seal-status"));

                AgentLayout.Run(Paths.Stubs + "/bin/taskkill", "/F /PID " + AgentLayout.Pids("Studio/Studio.exe").Single() + " /T");

                Assert.True(agent.Process.WaitForExit(30000));
                // Once Studio is gone, the agent exits and leaves no DevBot or vault process
                // behind.
                Assert.Empty(AgentLayout.Pids("DevBot/DevBot.exe").Concat(AgentLayout.Pids("Vault/vault.exe")));
            }
        }

        [Fact]
        public void SecondStart_IsForwardedToRunningAgent()
        {
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());

                // The second agent returns 0. The dev components that then start in the first
                // agent, which keeps running, show that the request was handed over.
                Assert.Equal(0, AgentLayout.Run("mono", "Agent.exe dev", Path.Combine(_layout.Root, "Agent")).ExitCode);

                Assert.True(Paths.WaitFor(() => Started("devbot") && Started("ocr")));
                Assert.False(agent.Process.HasExited);
            }
        }

        [Fact]
        public void AgentApi_InDevEnvironment()
        {
            var setupLog = Path.Combine(_layout.Root, "Setup.exe.log");
            File.Delete(setupLog);
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());

                Assert.Equal("405 Server components are not installed", _layout.Post("agent/start/server"));
                Assert.StartsWith("200", _layout.Post("agent/install/server"));
                Assert.True(Paths.WaitFor(() => File.Exists(setupLog)));
                Assert.Equal("/modify ENVIRONMENT=Server", File.ReadAllText(setupLog).Trim());

                // Each POST answers the value it set, and the GET that follows reads the same
                // value back.
                Assert.Equal("200 true", _layout.Post("agent/server?alwaysRunning=true"));
                Assert.Equal("200 true", _layout.Get("agent/server/alwaysRunning"));
                Assert.Equal("200 false", _layout.Post("agent/server?alwaysRunning=false"));
                Assert.Equal("200 false", _layout.Get("agent/server/alwaysRunning"));

                Assert.StartsWith("200", _layout.Post("agent/stop"));
                Assert.True(agent.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void StartServer_RunsPostgresAndServer_PostgresLivesInItsPidFile()
        {
            var pidFile = Path.Combine(_layout.Root, "data", "postgresql", "postmaster.pid");
            // With Server in the environment, the server components count as installed, so
            // installing again gives 405 below.
            using (var agent = _layout.Start("server", "Dev,Server"))
            {
                Assert.True(agent.ApiAnswers());
                // Starting PostgreSQL and the server can take longer than the other waits, so this
                // one gets a larger limit.
                Assert.True(Paths.WaitFor(() => _layout.IsRunning("postgres") && _layout.IsRunning("server"), 60));
                // Once pg_ctl has exited, the server's pid file alone says that PostgreSQL runs.
                Assert.True(Paths.WaitFor(() => AgentLayout.Pids("bin/pg_ctl").Length == 0));
                Assert.True(_layout.IsRunning("postgres"));
                Assert.Equal("405 Server components were already installed", _layout.Post("agent/install/server"));
                Assert.StartsWith("200", _layout.Post("agent/start/server"));

                Assert.StartsWith("200", _layout.Post("components/server/stop"));

                // The agent ends with its last component, so from here its API may no longer answer.
                Assert.True(Paths.WaitFor(() => !File.Exists(pidFile) && AgentLayout.Pids("data/postgresql").Length == 0));
                Assert.Contains("Launch stop command", agent.Output);
                Assert.True(agent.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void ComponentsAndProcessesApi_AnswerEveryRoute()
        {
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());

                // This layout has 3 components and 6 processes, counted by the keys in the JSON
                // lists.
                Assert.Equal(3, Regex.Matches(_layout.Get("components"), "\"Started\"").Count);
                Assert.Equal(6, Regex.Matches(_layout.Get("processes"), "\"IsRunning\"").Count);
                // An unknown id gives 404 on every component and process route, the reading and
                // the acting ones alike.
                Assert.StartsWith("404", _layout.Get("components/nope"));
                Assert.StartsWith("404", _layout.Post("components/nope/start"));
                Assert.StartsWith("404", _layout.Post("components/nope/stop"));
                Assert.StartsWith("404", _layout.Get("processes/nope"));

                Assert.StartsWith("200", _layout.Post("components/ocr/start"));
                Assert.True(Paths.WaitFor(() => Started("ocr") && _layout.IsRunning("ocr")));
                Assert.StartsWith("200", _layout.Post("components/ocr/stop"));
                Assert.True(Paths.WaitFor(() => !_layout.IsRunning("ocr")));
                // Read after the process has gone, so the component is expected to be stopped by
                // then.
                Assert.False(Started("ocr"));
            }
        }

        [Fact]
        public void Supervision_RestartsKilledProcess_StopEndsTheTree()
        {
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());
                Assert.StartsWith("200", _layout.Post("components/devbot/start"));
                // Waits for exactly one DevBot before taking its pid, so the check below can tell
                // a restarted process from the killed one.
                Assert.True(Paths.WaitFor(() => AgentLayout.Pids("DevBot/DevBot.exe").Length == 1));
                var pid = AgentLayout.Pids("DevBot/DevBot.exe").Single();

                AgentLayout.Run("kill", "-9 " + pid);

                // A DevBot with a different pid means the agent's supervision started it again
                // after the outside kill.
                Assert.True(Paths.WaitFor(() => AgentLayout.Pids("DevBot/DevBot.exe").Any(p => p != pid)));
                Assert.StartsWith("200", _layout.Post("components/devbot/stop"));
                Assert.True(Paths.WaitFor(() => AgentLayout.Pids("DevBot/DevBot.exe").Length == 0));
                Assert.Contains("Process 'devbot' tree stops by parent pid", agent.Output);
            }
        }

        [Fact]
        public void Studio_GetsClearPersistedStateOnItsFirstRunOnly()
        {
            // Removing the key (the false argument means no error when it is absent) sets up
            // Studio's first run, where the agent adds -clearPersistedState.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AppID\{429C722C-3BCB-4747-B634-DE6C40CD5046}", false);
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());
                // Before Studio has run, its process entry carries the flag.
                Assert.Contains("-clearPersistedState", _layout.Get("processes/studio"));

                Assert.StartsWith("200", _layout.Post("agent/start/dev"));

                Assert.True(Paths.WaitFor(() => _layout.IsRunning("studio")));
                Assert.Contains("Studio.exe  -clearPersistedState", agent.Output);
                // After that first launch the flag is gone from the entry, so later starts don't
                // clear the state again.
                Assert.DoesNotContain("-clearPersistedState", _layout.Get("processes/studio"));
            }
        }

        [Fact]
        public void TrayIcon_LeftClickStartsDevThenOpensGuide()
        {
            using (var agent = _layout.Start())
            {
                Assert.True(agent.ApiAnswers());
                Assert.True(Paths.WaitFor(() => agent.Output.Contains("start was successfull")));

                // The first click starts the dev components.
                _layout.ClickTrayIcon();
                Assert.True(Paths.WaitFor(() => Started("devbot") && Started("ocr")));

                // The next click, with dev already started, opens a guide URL, which the agent
                // logs.
                _layout.ClickTrayIcon();
                Assert.True(Paths.WaitFor(() => agent.Output.Contains("Open url 'https://")));
            }
        }
    }
}

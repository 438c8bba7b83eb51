/*
 * Unit tests of ComponentManager, ProcessManager, ManagedProcess and Storage, wired by hand and
 * run against real short sleep processes. xUnit builds a new instance for each test, so every test
 * gets empty storages. Dispose stops the process manager after each test.
 */
using Agent.Components;
using Agent.Generic;
using Agent.Processes;
using log4net;
using System;
using System.Threading;
using Xunit;

namespace Tests.Agent
{
    public class ComponentManagerTests : IDisposable
    {
        private readonly Storage<ManagedProcess> _processes = new Storage<ManagedProcess>();
        private readonly Storage<Component> _components = new Storage<Component>();
        private readonly ProcessManager _processManager;
        private readonly ComponentManager _componentManager;

        public ComponentManagerTests()
        {
            // The tree kill calls taskkill, whose stand-in lies in stubs/bin.
            Environment.SetEnvironmentVariable("PATH", Paths.Stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
            // One logger serves both managers; each ManagedProcess gets its own.
            var logger = LogManager.GetLogger(typeof(ComponentManagerTests));
            _processManager = new ProcessManager(_processes, logger);
            _componentManager = new ComponentManager(_components, _processManager, logger);
        }

        [Fact]
        public void StopComponent_KeepsProcessSharedWithStartedComponent()
        {
            // With autoRestart off, a stop is final, so a running sleep can only mean that nothing
            // stopped it. The same ManagedProcess goes into both components.
            var shared = new ManagedProcess(LogManager.GetLogger("shared")).Init("shared", "sleep", "60", ".", autoRestart: false);
            _processes.Add(shared);
            _components.Add(new Component().Init("a", false, shared));
            _components.Add(new Component().Init("b", false, shared));

            _componentManager.StartComponent("a");
            _componentManager.StartComponent("b");
            Assert.True(Paths.WaitFor(() => shared.IsRunning));

            _componentManager.StopComponent("a");
            // Gives a wrong stop of the shared process time to show before the check.
            Thread.Sleep(500);
            Assert.True(shared.IsRunning);
            Assert.True(_componentManager.HasStartedComponent());

            _componentManager.StopComponent("b");
            Assert.True(Paths.WaitFor(() => !shared.IsRunning));
            Assert.False(_componentManager.HasStartedComponent());
        }

        [Fact]
        public void StoppedAutoRestartProcess_ThatHadExited_IsNotRestarted()
        {
            // Exits after a second and is stopped before the watcher's first poll, 5 seconds in.
            var exiting = new ManagedProcess(LogManager.GetLogger("exiting")).Init("exiting", "sleep", "1", ".");
            // Started by hand, without a component, so only the process's own watcher can bring it
            // back.
            exiting.LaunchProcess();
            Assert.True(Paths.WaitFor(() => !exiting.IsRunning));

            exiting.ShutdownProcess();
            // A limit of 7 goes past the watcher's first poll at 5 seconds, so a restart after the
            // shutdown would be seen.
            Assert.False(Paths.WaitFor(() => exiting.IsRunning, 7));
        }

        [Fact]
        public void UnknownComponent_Throws()
        {
            // Assert.Throws needs exactly Exception, not a subclass, for both calls.
            Assert.Throws<Exception>(() => _componentManager.StartComponent("missing"));
            Assert.Throws<Exception>(() => _componentManager.StopComponent("missing"));
        }

        [Fact]
        public void Storage_RefusesDuplicateId()
        {
            _components.Add(new Component().Init("a", false));

            // The second Add with the same id throws and leaves the first entry in place, shown by
            // its Startup still being false.
            Assert.Throws<Exception>(() => _components.Add(new Component().Init("a", true)));
            Assert.False(_components.GetById("a").Startup);
        }

        public void Dispose()
        {
            // Stops the watching of the processes that the test started, so none outlives the
            // test.
            _processManager.StopProcessManager();
        }
    }
}

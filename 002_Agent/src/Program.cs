/*
 * Sets up logging and the Unity container, registers the agent configuration, and builds the store
 * of managed processes and the components that group them. If another agent already answers on the
 * API port, the start request goes to that agent and this one exits. Otherwise this agent hosts
 * the Web API itself and launches the components. It then runs the agent on a worker task while
 * the main thread runs the WinForms message loop. When Run ends, the continuation calls
 * Application.Exit, which returns from the loop and disposes the web host.
 */
using Agent.Components;
using Agent.Generic;
using Agent.Processes;
using Agent.Util;
using log4net.Config;
using Microsoft.Owin.Hosting;
using Owin;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Windows.Forms;
using Unity;

namespace Agent
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            UnityConfig.RegisterComponents();
            var container = UnityConfig.GetConfiguredContainer();
            var agentConfig = AgentConfig.GetConfig();
            // Registered before any Resolve below, so any resolved type that asks for AgentConfig
            // gets this same instance.
            container.RegisterInstance(agentConfig);

            var processes = new Storage<ManagedProcess>();
            processes.Add(container.Resolve<VaultManagedProcess>().Init("vault", "./vault.exe", "server -config=config.hcl", "../Vault"));
            processes.Add(container.Resolve<PostgresManagedProcess>().Init("postgres", "./bin/pg_ctl.exe", "start -w -D ../data/postgresql", "../Postgres",
                                                                          stopArguments: "stop -m fast -D ../data/postgresql"));
            processes.Add(container.Resolve<ManagedProcess>().Init("server", "./Server.exe", "", "../Server"));
            processes.Add(container.Resolve<ManagedProcess>().Init("devbot", "./DevBot.exe", "", "../DevBot"));
            processes.Add(container.Resolve<ManagedProcess>().Init("ocr", "./OCR.exe", "", "../OCR"));
            var studio = container.Resolve<StudioManagedProcess>().Init("studio", "./Studio.exe", "", "../Studio", autoRestart: false, visible: true);
            processes.Add(studio);
            // Registered only after every Add, so resolvers see the full set of six processes.
            container.RegisterInstance<IStorage<ManagedProcess>>(processes);

            var components = new Storage<Component>();
            components.Add(new Component().Init("devbot", false, processes.GetById("devbot")));
            components.Add(new Component().Init("ocr", false, processes.GetById("ocr")));
            // The server component groups two processes: postgres first, then server.
            components.Add(new Component().Init("server", false, processes.GetById("postgres"), processes.GetById("server")));
            container.RegisterInstance<IStorage<Component>>(components);

            container.Resolve<StudioWatcher>().Init(studio);

            // Parsing ignores case, so "dev" gives Dev and "Dev,Server" gives 3. An unknown name
            // makes Enum.Parse throw before anything starts. With no argument the value is None.
            var startType = args.Length > 0 ? (StartType)Enum.Parse(typeof(StartType), args[0], true) : StartType.None;
            var agentService = container.Resolve<AgentService>();

            // Another agent already serves the API: hand the start to it.
            if (WebUtils.WaitForPortIsOpen(agentConfig.ApiPort, TimeSpan.FromMilliseconds(1), "localhost"))
            {
                agentService.Start(startType, remoteStart: true);
                return;
            }

            // The controllers behind the attribute routes are built through the container's
            // resolver, so they get the registered instances.
            var apiConfig = new HttpConfiguration { DependencyResolver = UnityConfig.GetDependencyResolver() };
            apiConfig.MapHttpAttributeRoutes();
            using (WebApp.Start(agentConfig.ApiBaseAddress, app => app.UseWebApi(apiConfig)))
            {
                container.Resolve<AgentNotifyService>();
                container.Resolve<ComponentManager>().LaunchComponents();

                // The tray icon needs the message loop on this thread; the agent runs beside it.
                Task.Run(() => agentService.Run(startType)).ContinueWith(t => Application.Exit());
                // Blocks until Application.Exit; leaving the using block then stops the web host.
                Application.Run();
            }
        }
    }
}

/*
 * Builds the application's Unity container with log4net support, registers the process types and
 * the shared services, and hands the container out either directly or wrapped as a Web API
 * dependency resolver.
 */
using System;
using Agent.Components;
using Agent.Processes;
using Unity;
using Unity.Lifetime;
using Unity.WebApi;

namespace Agent
{
    public static class UnityConfig
    {
        /// <summary>
        /// Null until RegisterComponents runs, so both getters need that call first;
        /// RegisterComponents forces the Lazy right away.
        /// </summary>
        private static Lazy<IUnityContainer> _container { get; set; }

        private static IUnityContainer GetContainer()
        {
            var container = new UnityContainer();
            // The log4net extension lets the container supply an ILog to constructors such as
            // those of ManagedProcess and the controllers.
            container.AddNewExtension<Unity.log4net.Log4NetExtension>();

            return container;
        }

        public static IUnityContainer GetConfiguredContainer()
        {
            return _container.Value;
        }

        public static UnityDependencyResolver GetDependencyResolver()
        {
            // Each call wraps the same container in a new resolver, through which Web API
            // controllers get their constructor dependencies.
            return new UnityDependencyResolver(_container.Value);
        }

        public static void RegisterComponents()
        {
            _container = new Lazy<IUnityContainer>(GetContainer);

            // Process types keep the default transient lifetime: each resolve builds a new object,
            // which needs Init before use.
            _container.Value.RegisterType<ManagedProcess>();
            _container.Value.RegisterType<PostgresManagedProcess>();
            _container.Value.RegisterType<VaultManagedProcess>();
            _container.Value.RegisterType<StudioManagedProcess>();

            // Singletons: one instance per container, so every controller and service shares the
            // same manager, watcher and services.
            _container.Value.RegisterSingleton<ProcessManager>();
            _container.Value.RegisterSingleton<ComponentManager>();
            _container.Value.RegisterSingleton<StudioWatcher>();
            
            _container.Value.RegisterSingleton<AgentService>();
            _container.Value.RegisterSingleton<AgentNotifyService>();
        }
    }
}

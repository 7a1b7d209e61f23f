/*
 * Hosts the agent. AgentApplication passes setup, start and stop to the agent module and to each
 * resolved startable or stoppable singleton. It opens and closes external services through the
 * service directory and runs the scheduler between those two points. Its constructor hooks
 * assembly resolution for the whole AppDomain and stop unhooks it, so extension libraries placed
 * beside the agent can be loaded while it runs. Error state is held in two plain properties that
 * callers set and clear.
 */
namespace Continua.Agent.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Autofac;
    using Continua.Modules.Builds.Agent;
    using Shared.Application;
    using Shared.Application.Services;
    using Shared.Configuration;
    using Shared.Exceptions;
    using Shared.Logging;
    using Shared.Utils;

    public class AgentApplication : IApplication, IApplicationState, IStoppable
    {
        /// <summary>
        /// Subscribing here makes the resolver active from construction, before setup or start run,
        /// until OnApplicationStop removes it.
        /// </summary>
        public AgentApplication(AgentModule module, ILogger log, IApplicationScheduler scheduler)
        {
            _log = log;
            _module = module;
            _scheduler = scheduler;

            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public bool IsStopRequested { get; private set; }
        public bool IsErrored { get; set; }
        public string ErrorMessage { get; set; }

        public void OnApplicationSetup(ContainerBuilder builder)
        {
            _module.OnModuleSetup(builder);
        }

        /// <summary>
        /// Order matters: the module starts first, then each startable singleton is told the
        /// application is starting, and external services open only after the pause. If opening
        /// fails, a ServiceException is thrown and the scheduler is never started.
        /// </summary>
        public void OnApplicationStart(IContainer container)
        {
            _module.OnModuleStart(container);

            var startables = container.Resolve<IEnumerable<IStartableSingleton>>();
            foreach (var startable in startables)
            {
                startable.OnApplicationStarting();
            }

            // Wait a bit to let the agent start up
            System.Threading.Thread.Sleep(12000);

            var (success, error) = container.Resolve<IServiceDirectory>().OpenExternalServices();
            if (!success)
            {
                throw new ServiceException(error);
            }

            _scheduler.Start();
        }

        /// <summary>
        /// The flag is set and the scheduler halted before external services close, so scheduled
        /// work stops before the services it may use go away. The module and the stoppable
        /// singletons are stopped after that.
        /// </summary>
        public void OnApplicationStop(IContainer container)
        {
            IsStopRequested = true;
            _scheduler.Stop();

            container.Resolve<IServiceDirectory>().CloseExternalServices();
            _module.OnModuleStop(container);

            var stoppables = container.Resolve<IEnumerable<IStoppableSingleton>>();
            foreach (var stoppable in stoppables)
            {
                stoppable.OnApplicationStopping();
            }

            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        public void SetErrorState(string message)
        {
            IsErrored = true;
            ErrorMessage = message;
        }

        /// <summary>
        /// Clearing resets both properties, so after this call ErrorMessage is null while IsErrored
        /// is false.
        /// </summary>
        public void ClearErrorState()
        {
            IsErrored = false;
            ErrorMessage = null;
        }

        /// <summary>
        /// The empty catch swallows any failure from logging, so the handler itself does not throw
        /// while the process is already failing.
        /// </summary>
        public void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                _log.Fatal("Exception", e.ExceptionObject.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Uses in-memory caching of already resolved assemblies and check a specific subfolder for dynamically loading new assemblies
        /// </summary>
        /// <remarks>
        /// This is necessary so the formal library B can find libraries D and E in there AgentExtensions subfolder
        ///     |- Project A.dll
        ///     |- Continua - Library B.dll
        ///     |- AgentExtensions
        ///          |- Continua - Library C.dll
        ///          |- Library D.dll
        ///          |- Library E.dll
        /// </remarks>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly result = null;
            lock (_lock)
            {
                if (_resolvedAssemblies.TryGetValue(args.Name, out result))
                {
                    return result;
                }
            }

            // If there is no AgentExtensions folder under the base directory, returning null
            // leaves the request unresolved by this handler.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentExtensions");
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Only the simple name is used to build the file name, so the example request maps to
            // AgentExtensions\Library D.dll.
            var assemblyName = new AssemblyName(args.Name).Name;
            assemblyName += ".dll";
            var path = Path.Combine(folder, assemblyName);
            if (!File.Exists(path))
            {
                return null;
            }

            result = Assembly.LoadFrom(path);
            // A file whose full name differs from the request, for example a different version, is
            // rejected and is not cached.
            if (result.GetName().FullName != args.Name)
            {
                return null;
            }

            // The assembly is stored under both the full requested name and its simple name, so a
            // later request made by simple name alone also hits the cache.
            lock (_lock)
            {
                _resolvedAssemblies.Add(args.Name, result);
                var shortAssemblyName = result.GetName().Name;
                _resolvedAssemblies.Add(shortAssemblyName, result);
            }

            return result;
        }

        private readonly Dictionary<string, Assembly> _resolvedAssemblies = new Dictionary<string, Assembly>();
        private readonly AgentModule _module;
        private readonly ILogger _log;
        private readonly IApplicationScheduler _scheduler;
        private readonly object _lock = new object();
    }
}

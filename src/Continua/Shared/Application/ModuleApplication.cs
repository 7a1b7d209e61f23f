/*
 * Hosts one IModule inside the application lifecycle. Setup passes the container builder to the
 * module. Start loads add-ins, starts the module and every IStartableSingleton, waits, opens
 * external services and starts the scheduler. Stop undoes these steps in roughly reverse order. An
 * AssemblyResolve handler, hooked in the constructor and removed at the end of OnApplicationStop,
 * serves assemblies from the plugin folders and caches each match by full name under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using Continua.Shared.Application.Services;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Shared.Application
{
	public class ModuleApplication : IApplication, IApplicationState, IStoppable
	{
		private readonly IModule _module;
		private readonly ILogger _log;
		private readonly IApplicationScheduler _scheduler;
		/// <summary>
		/// These subfolders of Plugins are searched both by AddInLoader at start and by the
		/// assembly resolver.
		/// </summary>
		private readonly string[] _pluginFolders = {"Agent"};
		private readonly Dictionary<string, Assembly> _resolvedAssemblies = new Dictionary<string, Assembly>();
		private readonly object _lock = new object();

		#region Constructors

		public ModuleApplication(IModule module, ILogger log, IApplicationScheduler scheduler)
		{
			_log = log;
			_module = module;
			_scheduler = scheduler;

			// Because the handler is hooked here, it is active during setup as well; it is removed
			// as the last step of OnApplicationStop.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
		}

		#endregion

		#region IApplication Implementation

		public bool IsStopRequested { get; private set; }

		public bool IsErrored { get; set; }

		public string ErrorMessage { get; set; }

		#endregion

		#region IApplicationState Implementation

		public void OnApplicationSetup(ContainerBuilder builder)
		{
			_module.OnModuleSetup(builder);
		}

		public void OnApplicationStart(IContainer container)
		{
			try
			{
				using (var loader = new AddInLoader(AppDomain.CurrentDomain.BaseDirectory + "Plugins", _pluginFolders))
				{
					loader.LoadAddins();
				}
			}
			catch (Exception e)
			{
				// Failures are only logged, so a bad plugin does not stop the module from
				// starting.
				_log.Error("Plugins", "Error loading plugins : {0}", e.Message);
			}

			// Pass in the configured service manager, to allow the module to advertise its services, et al.
			_module.OnModuleStart(container);

			IEnumerable<IStartableSingleton> singletons = container.Resolve<IEnumerable<IStartableSingleton>>();

			foreach (IStartableSingleton startable in singletons)
			{
				startable.OnApplicationStarting();
			}

            // Wait for a little while so the services get started.
		    Thread.Sleep(12000);
            // External services open only after the singletons have started and the twelve-second
            // pause, which blocks the calling thread.
            container.Resolve<IServiceDirectory>().OpenExternalServices();

			_scheduler.Start();
		}

		public void OnApplicationStop(IContainer container)
		{
			// The flag is set first, before any scheduler or service is shut down.
			IsStopRequested = true;

			_scheduler.Stop();

            container.Resolve<IServiceDirectory>().CloseExternalServices();

			_module.OnModuleStop(container);

			IEnumerable<IStoppableSingleton> singletons = container.Resolve<IEnumerable<IStoppableSingleton>>();

			foreach (IStoppableSingleton stoppable in singletons)
			{
				stoppable.OnApplicationStopping();
			}

			AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainAssemblyResolve;
		}

		#endregion

		public void SetErrorState(string message)
		{
			IsErrored = true;
			ErrorMessage = message;
		}

		public void ClearErrorState()
		{
			IsErrored = false;
			ErrorMessage = null;
		}

		public void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				// Any failure while logging is swallowed, so this handler never throws.
				_log.Error(Importance.High, "Exception", e.ExceptionObject.ToString());
			}
			catch
			{
			}
		}

		private Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly resolvedAssembly = null;

			lock (_lock)
			{
				// Is the assembly already resolved?
				if (_resolvedAssemblies.TryGetValue(args.Name, out resolvedAssembly))
				{
					return resolvedAssembly;
				}
			}

			foreach (string pluginFolder in _pluginFolders)
			{
				string pluginFolderPath = AppDomain.CurrentDomain.BaseDirectory + "Plugins\\" + pluginFolder;
				if (Directory.Exists(pluginFolderPath))
				{
					DirectoryInfo info = new DirectoryInfo(pluginFolderPath);
					string name = new AssemblyName(args.Name).Name;

					// Append ".dll" onto the name for comparison later.
					name += ".dll";

					// Is the assembly in the plugin folder?
					FileInfo file = info.GetFiles().FirstOrDefault(i => i.Name == name);

					if (file != null)
					{
						resolvedAssembly = Assembly.LoadFrom(file.FullName);

						// Only an exact full-name match, including version, culture and key, is
						// cached and returned; otherwise the next folder is tried, and null
						// results if none matches.
						if (resolvedAssembly.GetName().FullName.Equals(args.Name))
						{
							lock (_lock)
							{
								_resolvedAssemblies.Add(args.Name, resolvedAssembly);
							}
							return resolvedAssembly;
						}
					}
				}
			}

			// Don't return anything if nothing is found...
			return null;
		}
	}
}

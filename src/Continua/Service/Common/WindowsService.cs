/*
 * Base for a Windows service that installs and uninstalls itself. A private installer pairs a
 * process installer, using an explicit user when both credentials are set and the Account property
 * otherwise, with a service installer set to start automatically after the listed dependencies.
 * Install and Uninstall run it inside a transacted installer pointed at the given executable, and
 * Install then registers the event log source.
 */
using Continua.Shared.Configuration;
using Continua.Shared.Logging;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;

namespace Continua.Service.Common
{
	public abstract class WindowsService : ServiceBase
	{
		#region Constructor

		public WindowsService()
			: base()
		{
			// ServiceName takes the derived class's Name override, read during base construction.
			this.ServiceName = this.Name;
		}

		#endregion

		#region Properties

		public virtual string InstallUser { get; set; }
		public virtual string InstallPassword { get; set; }
		/// <summary>
		/// By default the service starts only after the Server and WMI services.
		/// </summary>
		public virtual IEnumerable<string> ServiceDependencies { get { return new string[] { "LanmanServer", "Winmgmt" }; } }
		/// <summary>
		/// Used only when InstallUser or InstallPassword is empty.
		/// </summary>
		public virtual ServiceAccount Account { get { return ServiceAccount.NetworkService; } }
		public abstract string Name { get; }
		public abstract string DisplayName { get; }
		public abstract string Description { get; }

		#endregion

		#region Methods

		private class WindowsServiceInstaller : Installer
		{
			#region Private Fields
			
			/// <summary>
			/// Extra arguments appended to the installed command line; Install sets them before the
			/// transacted install runs.
			/// </summary>
			private string[] _args;

			#endregion

			#region Constructor
			
			public WindowsServiceInstaller(WindowsService service)
			{
				var processInstaller = new ServiceProcessInstaller();

				if (!string.IsNullOrEmpty(service.InstallUser) && !string.IsNullOrEmpty(service.InstallPassword))
				{
					processInstaller.Username = service.InstallUser;
					processInstaller.Password = service.InstallPassword;
					processInstaller.Account = ServiceAccount.User;
				}
				else
				{
					processInstaller.Account = service.Account;
				}

				var serviceInstaller = new ServiceInstaller();
				serviceInstaller.ServiceName = service.Name;
				serviceInstaller.DisplayName = service.DisplayName;
				serviceInstaller.Description = service.Description;
				serviceInstaller.StartType = ServiceStartMode.Automatic;
				serviceInstaller.ServicesDependedOn = service.ServiceDependencies.ToArray();

				Installers.Add(processInstaller);
				Installers.Add(serviceInstaller);
			}

			#endregion

			#region Methods

			public void Install(string executable, params string[] args)
			{
				_args = args;

				using (var transactedInstaller = new TransactedInstaller())
				{
					transactedInstaller.Installers.Add(this);

					// The assemblypath parameter names the executable the service runs;
					// OnBeforeInstall rewrites it.
					transactedInstaller.Context = new InstallContext(null, new[] { "/assemblypath=" + executable });
					var state = new Hashtable();
					try
					{
						transactedInstaller.Install(state);
					}
					catch
					{
						// Any install failure rolls back the saved state and rethrows.
						transactedInstaller.Rollback(state);
						throw;
					}
				}
			}
			public void Uninstall(string executable)
			{
				using (var transactedInstaller = new TransactedInstaller())
				{
					transactedInstaller.Installers.Add(this);
					transactedInstaller.Context = new InstallContext(null, new[] { "/assemblypath=" + executable });
					try
					{
						transactedInstaller.Uninstall(null);
					}
					catch
					{
						throw;
					}
				}
			}

			protected override void OnBeforeInstall(IDictionary savedState)
			{
				var path = Context.Parameters["assemblypath"];
				// Example: path C:\svc\app.exe with args ["-a"] becomes "C:\svc\app.exe" -a; with
				// no args a trailing space remains.
				path = "\"" + path + "\" " + string.Join(" ", _args);
				Context.Parameters["assemblypath"] = path;

				base.OnBeforeInstall(savedState);
			} 

			#endregion
		}

		protected void Install(string executable, params string[] args)
		{
			using (var installer = new WindowsServiceInstaller(this))
			{
				installer.Install(executable, args);
			}

			// Reached only after a successful install, since a failure throws first.
			Shared.Logging.WindowsEventLogLogger.RegisterEventSource(AppConfig.Current.Service.Name);
		}

		protected void Uninstall(string executable)
		{
			using (var installer = new WindowsServiceInstaller(this))
			{
				installer.Uninstall(executable);
			}
		}

		#endregion

		public abstract void Run(string[] args);
	}
}

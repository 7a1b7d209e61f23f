/*
 * Hosts an application either as a Windows service or from the command line. Run parses the
 * arguments into a RunMode, lets the derived class reject it, then installs, uninstalls, migrates,
 * prints help, runs interactively in the console, or hands itself to the service control manager.
 * The constructor sets up logging before anything else. OnStart fills the shared root container in
 * two passes: first the derived class's startup types, then whatever the resolved IApplication
 * registers during setup. Only after that is the application started. OnStop stops that
 * application and disposes the container.
 */
using Autofac;
using Continua.Shared.Application;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Mono.Options;
using System;
using System.IO;
using System.Linq;

namespace Continua.Service.Common
{
	public abstract class ApplicationServiceBase : WindowsService
	{
		#region Fields

		/// <summary>
		/// Shared root container; OnStart adds registrations to it through builder updates, and
		/// OnStop disposes it.
		/// </summary>
		private readonly IContainer _container;
		/// <summary>
		/// Set only when OnInitialise returns true and IApplication resolves; OnStop checks it for
		/// null so a rejected or failed start skips the application stop call.
		/// </summary>
		private IApplication _application;

		#endregion Fields

		#region Virtual and Abstract

		/// <summary>
		/// Called in OnStart before OnInitialise; whenever OnInitialise returns true, these
		/// registrations must let IApplication resolve, since OnStart resolves it next.
		/// </summary>
		protected abstract void RegisterStartupTypes(ContainerBuilder builder);

		/// <summary>
		/// Returning false makes Run exit without acting on the mode.
		/// </summary>
		protected abstract bool ValidateRunMode(RunMode mode);

		/// <summary>
		/// Sets runmode and p, and returns the arguments it did not claim; any returned argument
		/// makes Run print an error and the help.
		/// </summary>
		protected abstract System.Collections.Generic.IEnumerable<string> ParseArgs(ref RunMode runmode, string[] args, out OptionSet p);

		#endregion

		#region Constructor

		public ApplicationServiceBase()
			: base()
		{
			// Records which step is running so the error message names it.
			var context = string.Empty;

			try
			{
				context = "accessing the Application Container";
				_container = Shared.IoC.RootContainer.ApplicationContainer;

				context = "setting up loggers";
				SetUpLoggers();
			}
			catch (Exception ex)
			{
				// The error also goes to ServiceError.txt beside the executable, since the loggers
				// may not be set up yet when this fails.
				var message = $"An error occurred when {context}. Details: {ex.ToDetailedString()}.";
				File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceError.txt"), message);
				throw new Exception(message, ex);
			}
		}

		#endregion

		#region Properties

		public override string Name { get { return AppConfig.Current.Service.Name; } }

		public override string DisplayName { get { return AppConfig.Current.Service.DisplayName; } }

		/// <summary>
		/// Description reuses the configured display name.
		/// </summary>
		public override string Description { get { return DisplayName; } }

		#endregion

		#region Methods

		/// <summary>
		/// Run calls this in Migrate mode; an ApplicationException thrown here prints its message
		/// and exits with code 1.
		/// </summary>
		protected virtual void Migrate() { }

		/// <summary>
		/// Runs after the startup types are registered; returning false ends OnStart before the
		/// application is resolved, set up or started.
		/// </summary>
		protected virtual bool OnInitialise(IContainer container)
		{
			// Do nothing by default
			return true;
		}

		/// <summary>
		/// Tries to load every reference of each loaded assembly and logs all failures in one
		/// error; errors are logged rather than thrown, so startup goes on.
		/// </summary>
		private void ValidateAssemblyBindings()
		{
			try
			{
				LogStarting("Validating assembly bindings");

				var problems = new System.Collections.Generic.List<string>();

				// Only assemblies already loaded are checked, one reference level deep.
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					foreach (var referenced in assembly.GetReferencedAssemblies())
					{
						try
						{
							System.Reflection.Assembly.Load(referenced);
						}
						catch (Exception ex)
						{
							// Each entry is two spaces, the reference's full name, the referencing
							// assembly's short name, then the exception message.
							problems.Add($"  {referenced.FullName} (referenced by {assembly.GetName().Name}): {ex.Message}");
						}
					}
				}

				if (problems.Count > 0)
				{
					var msg = "Assembly binding validation failed:\n" + string.Join("\n", problems);
							
					Log.Write.Error("Startup", msg);
				}
				else
				{
					LogStarting("Assembly bindings validated successfully");
				}
			}
			catch (Exception ex)
			{
				Log.Write.Error("Startup", "Assembly binding validation error: " + ex.ToDetailedString());
			}
		}

		/// <summary>
		/// Builds the container (logger and startup types), lets the derived service add to it,
		/// then sets up and starts the application it registered.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			ValidateAssemblyBindings();

			// First pass: the logger instance and the derived service's startup types.
			var builder = new ContainerBuilder();
			builder.RegisterInstance(Log.Write).As<ILogger>();
			RegisterStartupTypes(builder);
			// Update adds the registrations to the existing root container instead of building a
			// new one.
			builder.Update(_container);

			if (!OnInitialise(_container))
			{
				return;
			}

			_application = _container.Resolve<IApplication>();
			// Hooked up before setup and start so unhandled exceptions from then on reach the
			// application's handler.
			AppDomain.CurrentDomain.UnhandledException += _application.OnUnhandledException;

			LogConfiguring("Application is being set up.");
			// Second pass: a fresh builder collects what the application registers during setup,
			// merged into the same container before start.
			builder = new ContainerBuilder();
			_application.OnApplicationSetup(builder);
			builder.Update(_container);

			LogStarting("Application is starting.");
			_application.OnApplicationStart(_container);
		}

		protected override void OnStop()
		{
			// Null when OnStart stopped at OnInitialise or failed before resolving the
			// application.
			if (_application != null)
			{
				LogStopping("Application is shutting down.");
				_application.OnApplicationStop(_container);
			}

			// Disposed even when no application was started.
			_container.Dispose();
		}

		protected virtual void LogStopping(string message)
		{
			Log.Write.Information("Application", message);
		}

		/// <summary>
		/// Startup messages are written at debug level, while stopping and configuring messages use
		/// information level.
		/// </summary>
		protected virtual void LogStarting(string message)
		{
			Log.Write.Debug("Application", message);
		}

		protected virtual void LogErrored(string message)
		{
			Log.Write.Error("Application", message);
		}

		protected virtual void LogConfiguring(string message)
		{
			Log.Write.Information("Application", message);
		}

		protected void SetUpLoggers()
		{
			// Each configured logger is created, then all get the same settings, carrying the
			// service name and the first FileLogger or null when none exists.
			var loggers = AppConfig.Current.Loggers.AsEnumerable().Select(x => x.CreateInstance()).ToArray();
			var fileLogger = loggers.OfType<FileLogger>().FirstOrDefault();
			var logSettings = new LoggerSettings(Name, fileLogger);
			loggers.Each(x => x.SetUp(logSettings));

			Log.SetLogger(new CompositeLogger(loggers));
		}

		public override void Run(string[] args)
		{
			// With no mode option recognised, the process runs as a Windows service.
			var runmode = RunMode.Service;
			OptionSet p = null;

			try
			{
				var unknown = ParseArgs(ref runmode, args, out p).ToList();
				if (unknown.Count > 0)
				{
					// Example: unclaimed args "-x foo" give "Unknown option: -x foo", with "-x"
					// passed as the option name.
					throw new OptionException("Unknown option: " + string.Join(" ", unknown), unknown[0]);
				}
			}
			catch (OptionException e)
			{
				// Parse errors print the message and the help, then return without running.
				Console.WriteLine(e.Message);
				Console.WriteLine();
				PrintHelp(p);
				return;
			}

			if (!ValidateRunMode(runmode))
			{
				return;
			}

			// Full path of the running executable, which the installer records as the service
			// command line.
			var assemblyPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

			switch (runmode)
			{
				case RunMode.Install:
					{
						try
						{
							Install(assemblyPath);
						}
						catch
						{
							// Install failures end the process with exit code 1 without printing
							// the exception.
							Environment.Exit(1);
						}
					}
					break;
				case RunMode.Uninstall:
					{
						try
						{
							Uninstall(assemblyPath);
						}
						catch
						{
							Environment.Exit(1);
						}
					}
					break;
				case RunMode.Migrate:
					{
						try
						{
							Migrate();
						}
						catch (ApplicationException appEx)
						{
							Console.WriteLine(appEx.Message);
							Environment.Exit(1);
						}
					}
					break;
				case RunMode.Console:
					{
						// The event log source is registered here too, as Install does after
						// installing.
						Shared.Logging.WindowsEventLogLogger.RegisterEventSource(AppConfig.Current.Service.Name);

						Console.BackgroundColor = ConsoleColor.Black;
						Console.Clear();

						// OnStart runs on this thread; a fatal error is logged, the key loop is
						// skipped and the service stops at once.
						bool hasError;
						try
						{
							OnStart(args);
							hasError = false;
						}
						catch (Exception ex)
						{
							LogErrored("Fatal application error: " + ex.ToDetailedString());
							hasError = true;
						}

						if (!hasError)
						{
							Console.WriteLine(Resources.Message_ServiceStarted, DisplayName, Environment.NewLine);

							// Listen for enter key to quit
							while (true)
							{
								// Polls every 500 ms; q quits, c toggles the background between
								// black and dark blue, other keys are read and ignored.
								System.Threading.Thread.Sleep(500);
								bool keyAvailable;
								try
								{
									// KeyAvailable throws when input is redirected or there is no
									// console; that counts as no key.
									keyAvailable = Console.KeyAvailable;
								}
								catch
								{
									// Problem trying to see key available
									keyAvailable = false;
								}

								if (keyAvailable)
								{
									var key = Console.ReadKey();
									if (key.KeyChar == 'q')
									{
										break;
									}
									else if (key.KeyChar == 'c')
									{
										if (Console.BackgroundColor == ConsoleColor.Black)
										{
											Console.BackgroundColor = ConsoleColor.DarkBlue;
										}
										else
										{
											Console.BackgroundColor = ConsoleColor.Black;
										}
										Console.Clear();
									}
								}
							}
						}

						Console.WriteLine();
						Console.WriteLine(Resources.Message_ServiceStopping);
						// OnStop runs on both the normal and the error path, disposing the
						// container.
						OnStop();
						Console.ResetColor();
					}
					break;
				case RunMode.Help:
					{
						PrintHelp(p);
					}
					break;
				default:
					{
						// Service mode and any other value: blocks while the service control
						// manager calls OnStart and OnStop.
						System.ServiceProcess.ServiceBase.Run(this);
					}
					break;
			}
		}

		/// <summary>
		/// Prints the help resource text, then each option's description from the parsed set.
		/// </summary>
		private static void PrintHelp(OptionSet options)
		{
			Console.WriteLine(Resources.Message_CommandLineHelp);
			options.WriteOptionDescriptions(Console.Out);
		}

		#endregion
	}
}

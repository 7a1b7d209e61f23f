using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Autofac.Core;
using Continua.Migrations;
using Continua.Modules.Builds;
using Continua.Shared.Application;
using Continua.Shared.Application.Services;
using Continua.Shared.IoC;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Modules.Builds.Variables;
using Npgsql;
using Xunit;

namespace Continua.Tests.Server
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// The server's container on a PostgreSQL database that the migrations build (CONTINUA_TEST_POSTGRES,
    /// default localhost). The test App.config points the hibernate configuration at it through two
    /// environment variables. The container is built as the server's start builds it (ServerService:
    /// the scheduler, the module run by ModuleApplication, then the module's setup), the message broker
    /// is started as the module's start starts it, and its startable singletons and monitors are
    /// started (ModuleTests checks that each resolves). The NHibernate session factory is static, so
    /// every server test shares this database: each makes its own rows.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("CONTINUA_TEST_POSTGRES")
            ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

        private readonly string _name = "continua_test_" + Guid.NewGuid().ToString("N");
        private readonly string _logFolder = ProgramRunner.NewFolder();

        public ServerFixture()
        {
            Execute("CREATE DATABASE " + _name);
            ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;
            MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, ConnectionString, null, (type, message) => { });
            Environment.SetEnvironmentVariable("CONTINUA_TEST_POSTGRES", Server);
            Environment.SetEnvironmentVariable("CONTINUA_TEST_DATABASE", _name);

            // The server's log, as its start's file logger writes it.
            var fileLogger = new FileLogger { Options = _logFolder, Level = Level.Debug };
            fileLogger.SetUp(new LoggerSettings("Server", fileLogger));
            Log.SetLogger(new CompositeLogger(new ILogger[] { fileLogger }));
            var builder = new ContainerBuilder();
            builder.RegisterInstance(Log.Write).As<ILogger>();
            builder.RegisterType<ApplicationScheduler>().As<IApplicationScheduler>().SingleInstance();
            builder.RegisterType<BuildsServerModule>().As<Shared.Application.IModule>();
            builder.RegisterType<ModuleApplication>().SingleInstance().AsImplementedInterfaces();
            new BuildsServerModule().OnModuleSetup(builder);
            // Into the application's root container, as ApplicationServiceBase.OnStart builds it.
            builder.Update(RootContainer.ApplicationContainer);
            Container = RootContainer.ApplicationContainer;
            // As the module's start does before it registers the services.
            Container.Resolve<IMessageBroker>().Start();
            Container.Resolve<IVariableReferenceReplacementQueue>();
            BuildsServerModule.CreateDefaults(Container);
            BuildsServerModule.ScheduleCleanup(Container);
            foreach (var startable in Resolvable<IStartableSingleton>())
                startable.OnApplicationStarting();
            SessionFactory = Container.Resolve<ISessionFactory>();
        }

        public string ConnectionString { get; }

        public IContainer Container { get; }

        public ISessionFactory SessionFactory { get; }

        /// <summary>
        /// What the server logged so far.
        /// </summary>
        public string ReadLog() => string.Concat(Directory.GetFiles(_logFolder).Select(f =>
        {
            // Shared for writing, so the server's logger can go on appending while it is read.
            using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }));

        public void Dispose()
        {
            foreach (var stoppable in Resolvable<IStoppableSingleton>())
                stoppable.OnApplicationStopping();
            Container.Dispose();
            NpgsqlConnection.ClearAllPools();
            Execute("DROP DATABASE IF EXISTS " + _name + " WITH (FORCE)");
        }

        /// <summary>
        /// The registrations of a service, each with the instance it resolves to in the scope (the
        /// root by default), or the resolution error.
        /// </summary>
        public IEnumerable<(IComponentRegistration Registration, object Instance, Exception Error)> Resolve(Type service, ILifetimeScope scope = null)
        {
            foreach (var registration in Container.ComponentRegistry.RegistrationsFor(new TypedService(service)))
            {
                object instance = null;
                Exception error = null;
                try
                {
                    instance = (scope ?? Container).ResolveComponent(registration, Enumerable.Empty<Parameter>());
                }
                catch (DependencyResolutionException e)
                {
                    error = e;
                }
                yield return (registration, instance, error);
            }
        }

        private IEnumerable<T> Resolvable<T>() => Resolve(typeof(T)).Where(r => r.Error == null).Select(r => (T)r.Instance).ToList();

        private static void Execute(string sql)
        {
            using (var connection = new NpgsqlConnection(Server))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}

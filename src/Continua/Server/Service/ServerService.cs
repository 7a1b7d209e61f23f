/*
 * Hosts the server as a service built on ApplicationServiceBase. ParseArgs turns the command line
 * into a run mode. RegisterStartupTypes and OnInitialise add registrations to the Autofac
 * container, and Migrate brings the configured database up to date. OnInitialise adds the builds
 * server module, the module application and the service directory to the container it is given by
 * calling ContainerBuilder.Update. Migrate reads the connection string and the database dialect
 * from the hibernate configuration and hands them to the migration runner.
 */
namespace Continua.Server.Service
{
    using System;
    using System.Collections.Generic;
    using Autofac;
    using Continua.Migrations;
    using Continua.Modules.Builds;
    using Continua.Service.Common;
    using Mono.Options;
    using Shared.Application;
    using Shared.Application.Services;
    using Shared.Configuration;
    using Shared.Data;
    using Shared.Data.Hibernate;
    using Shared.Logging;

    /// <summary>
    /// The server: runs the builds server module through ModuleApplication, or migrates the
    /// configured database.
    /// </summary>
    public class ServerService : ApplicationServiceBase
    {
        protected override bool ValidateRunMode(RunMode mode)
        {
            // Every run mode is accepted.
            return true;
        }

        protected override IEnumerable<string> ParseArgs(ref RunMode runmode, string[] args, out OptionSet p)
        {
            // A ref parameter cannot be captured by the option lambdas, so they set this local
            // copy, which is written back after parsing.
            var mode = runmode;
            // Options are applied in the order they appear, so when several mode switches are
            // given the last one wins: "-c -m" migrates.
            p = new OptionSet
            {
                { "i|install", "Install as service.", o => mode = RunMode.Install },
                { "u|uninstall", "Uninstall service.", o => mode = RunMode.Uninstall },
                { "c|console", "Run in a console window.", o => mode = RunMode.Console },
                { "m|migrate", "Migrate the configured database to the latest version.", o => mode = RunMode.Migrate },
                { "h|help", "Show this message and exit.", o => mode = RunMode.Help },
                { "user=", "User to install service under.", o => InstallUser = o },
                { "password=", "Password for the user specified using th -user option.", o => InstallPassword = o }
            };

            // Arguments that no option claims are returned to the caller.
            var unhandled = p.Parse(args);
            runmode = mode;

            return unhandled;
        }

        protected override void RegisterStartupTypes(ContainerBuilder builder)
        {
            // One scheduler instance is shared by everything that resolves IApplicationScheduler.
            builder.RegisterType<ApplicationScheduler>().As<IApplicationScheduler>().SingleInstance();
        }

        protected override bool OnInitialise(IContainer container)
        {
            var builder = new ContainerBuilder();

            var log = container.Resolve<ILogger>();
            log.Information("Startup", "Starting {0} version {1}. Service: {2}.",
                new object[] { "Continua", Shared.Constants.Constants.ProductVersion, Name });

            builder.RegisterType<BuildsServerModule>().As<IModule>();
            builder.RegisterType<ModuleApplication>().SingleInstance().AsImplementedInterfaces();
            // The lambda runs on the first resolve, and SingleInstance keeps that one directory.
            // It is built from the finished container and the configured endpoint port.
            builder.Register((ctx, p) => new ServiceDirectory(container, AppConfig.Current.Endpoints.Port, log))
                .As<IServiceDirectory>()
                .SingleInstance();

            // Adds these registrations to the container passed in, rather than building a new
            // container.
            builder.Update(container);

            return true;
        }

        /// <summary>
        /// Applies the pending migrations to the database of the hibernate configuration, reporting
        /// each version.
        /// </summary>
        protected override void Migrate()
        {
            // Without a connection string the migration stops before any database work.
            if (!NHibernateDatabaseFactory.TryGetExpandedConnectionString(out var connectionString))
            {
                throw new ApplicationException("The hibernate configuration has no connection string.");
            }

            // Without mappings this only reads the database type from the configured dialect.
            var factory = new NHibernateDatabaseFactory(Log.Write);
            factory.InitialiseDatabase(null);
            // Any database type other than PostgreSQL, SQL Server 2012 or SQL Server 2008 is
            // migrated as SQL Server 2005.
            var databaseType = factory.DbType == DatabaseType.PostgreSQL ? MigrationRunner.DatabaseType.Postgres
                : factory.DbType == DatabaseType.SQLServer2012 ? MigrationRunner.DatabaseType.SqlServer2012
                : factory.DbType == DatabaseType.SQLServer2008 ? MigrationRunner.DatabaseType.SqlServer2008
                : MigrationRunner.DatabaseType.SqlServer2005;

            // Every migration message is logged as information under "Migrations"; its message
            // type is ignored.
            MigrationRunner.Execute(databaseType, connectionString, null, (type, message) => Log.Write.Information("Migrations", message));
        }
    }
}

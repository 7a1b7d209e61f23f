/*
 * Sets up FluentMigrator for the chosen database engine and applies every pending migration found
 * in the executing assembly. Execute sends progress messages through the caller's callback before
 * setup, before the run and after it finishes. Runner logging goes to a provider that also
 * receives fileName and the same callback. A non-empty fileName switches the processor to preview
 * mode, so the migrations are not executed against the database. A tag limits the run to
 * migrations marked for either PostgreSQL or SQL Server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Continua.Migrations
{
    public static class MigrationRunner
    {
        public static void Execute(DatabaseType databaseType, string connectionString, string fileName, Action<MessageType, string> reportStatus)
        {
            reportStatus(MessageType.Information, "Initialising database migrations.....");

            var options = new FluentMigratorLoggerOptions();

            var serviceProvider = new Microsoft.Extensions.DependencyInjection.ServiceCollection()
                .AddLogging(lb => lb.Services.AddSingleton<ILoggerProvider>(new ContinuaMigrationLoggerProvider(fileName, reportStatus, options)))
                .AddFluentMigratorCore()
                .AddSingleton<FluentMigrator.Runner.Conventions.IConventionSet, ContinuaConventionSet>()
                .ConfigureRunner(builder =>
                {
                    // Unknown and plain Postgres have no case of their own, so both fall to the
                    // default and get the generic Postgres processor.
                    switch (databaseType)
                    {
                        case DatabaseType.Postgres9_2:
                            builder = builder.AddPostgres92();
                            break;
                        case DatabaseType.Postgres10_0:
                            builder = builder.AddPostgres10_0();
                            break;
                        case DatabaseType.SqlServer:
                            builder = builder.AddSqlServer();
                            break;
                        case DatabaseType.SqlServer2000:
                            builder = builder.AddSqlServer2000();
                            break;
                        case DatabaseType.SqlServer2005:
                            builder = builder.AddSqlServer2005();
                            break;
                        case DatabaseType.SqlServer2008:
                            builder = builder.AddSqlServer2008();
                            break;
                        case DatabaseType.SqlServer2012:
                            builder = builder.AddSqlServer2012();
                            break;
                        case DatabaseType.SqlServer2014:
                            builder = builder.AddSqlServer2014();
                            break;
                        case DatabaseType.SqlServer2016:
                            builder = builder.AddSqlServer2016();
                            break;
                        default:
                            builder = builder.AddPostgres();
                            break;
                    }
                    // The connection string is also set on ProcessorOptions further down, so the
                    // value has to be passed in both places. The custom VersionTable decides where
                    // the applied migration versions are recorded.
                    builder = builder
                        // Set the connection string
                        .WithGlobalConnectionString(connectionString)
                        // Define the assembly containing the migrations
                        .WithMigrationsIn(Assembly.GetExecutingAssembly())
                        .WithVersionTable(new VersionTable());
                })
                .Configure<RunnerOptions>(opt =>
                {
                    List<string> tags = new List<string>();
                    // Any value outside the three Postgres members gets the SQLServer tag, and
                    // that includes Unknown. For example, SqlServer2012 gives ["SQLServer"] and
                    // Postgres10_0 gives ["PostgreSQL"].
                    string prefix = "SQLServer";
                    if (databaseType.IsAnyOf(new[] { DatabaseType.Postgres, DatabaseType.Postgres9_2, DatabaseType.Postgres10_0 }))
                    {
                        prefix = "PostgreSQL";
                    }
                    tags.Add(prefix);
                    opt.Tags = tags.ToArray();
                })
                .Configure<FluentMigrator.Runner.Processors.ProcessorOptions>(opt =>
                {
                    // Each command may run for up to 40 minutes before it times out.
                    opt.Timeout = TimeSpan.FromMinutes(40);
                    opt.PreviewOnly = !String.IsNullOrEmpty(fileName);
                    opt.ConnectionString = connectionString;
                })
                .BuildServiceProvider();

            // The runner can only be resolved after BuildServiceProvider, because the logging,
            // conventions and options registered above are all applied when it is created.
            var runner = serviceProvider.GetRequiredService<IMigrationRunner>();

            reportStatus(MessageType.Information, "Running database migrations.....");

            // Run the migrations
            runner.MigrateUp();

            reportStatus(MessageType.Information, "Database migrations completed.");
        }

        /// <summary>
        /// The selected member picks both the processor in the switch and the PostgreSQL or
        /// SQLServer tag prefix.
        /// </summary>
        public enum DatabaseType
        {
            Unknown,
            Postgres,
            Postgres9_2,
            Postgres10_0,
            SqlServer,
            SqlServer2000,
            SqlServer2005,
            SqlServer2008,
            SqlServer2012,
            SqlServer2014,
            SqlServer2016,
        }
    }
}

using System;
using System.Collections.Generic;
using Autofac;
using Continua.Migrations;
using Continua.Modules.Builds;
using Continua.Shared.Application;
using Continua.Shared.Logging;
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
    /// environment variables. The container is built as the server's start builds it: the module's
    /// setup, then its startable singletons and monitors started. The NHibernate session factory is
    /// static, so every server test shares this database: each makes its own rows.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("CONTINUA_TEST_POSTGRES")
            ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

        private readonly string _name = "continua_test_" + Guid.NewGuid().ToString("N");

        public ServerFixture()
        {
            Execute("CREATE DATABASE " + _name);
            ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;
            MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, ConnectionString, null, (type, message) => { });
            Environment.SetEnvironmentVariable("CONTINUA_TEST_POSTGRES", Server);
            Environment.SetEnvironmentVariable("CONTINUA_TEST_DATABASE", _name);

            var builder = new ContainerBuilder();
            builder.RegisterInstance(Log.Write).As<ILogger>();
            new BuildsServerModule().OnModuleSetup(builder);
            Container = builder.Build();
            foreach (var startable in Container.Resolve<IEnumerable<IStartableSingleton>>())
                startable.OnApplicationStarting();
            SessionFactory = Container.Resolve<ISessionFactory>();
        }

        public string ConnectionString { get; }

        public IContainer Container { get; }

        public ISessionFactory SessionFactory { get; }

        public void Dispose()
        {
            foreach (var stoppable in Container.Resolve<IEnumerable<IStoppableSingleton>>())
                stoppable.OnApplicationStopping();
            Container.Dispose();
            NpgsqlConnection.ClearAllPools();
            Execute("DROP DATABASE IF EXISTS " + _name + " WITH (FORCE)");
        }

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

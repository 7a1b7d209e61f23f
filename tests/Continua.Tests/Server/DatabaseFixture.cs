/*
 * Creates a throwaway PostgreSQL database for each fixture instance, migrates it, and exposes it
 * in two ways: as an IDatabaseFactory whose connections open directly on Npgsql, and through
 * Dapper helpers that insert and query rows. NewConfiguration inserts a linked chain of rows in
 * the order the references between them need, and returns their ids in a Seed. NewBuild adds one
 * build row under a Seed, taking its id from a shared counter. The constructor must create and
 * migrate the database before any helper runs, and Dispose drops it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Continua.Migrations;
using Continua.Shared.Data;
using Continua.Shared.Logging;
using Dapper;
using Npgsql;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// xUnit gives every test class marked [Collection("Database")] the same DatabaseFixture
    /// instance, created once and disposed after the last test of the collection.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }

    /// <summary>
    /// One PostgreSQL database for the data tests, built by the real migrations (CONTINUA_TEST_POSTGRES,
    /// default localhost). The data classes reach it through Factory: the server hands them an
    /// IDatabaseFactory whose connections come from the NHibernate session factory, which cannot be
    /// built yet (nothing maps the core entities), so the connections here open straight on Npgsql.
    /// Each test adds its own project and configuration rows, so the tests share the database.
    /// </summary>
    public sealed class DatabaseFixture : IDatabaseFactory, IDisposable
    {
        /// <summary>
        /// This string names no database, so it is used only to create and drop the test database.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("CONTINUA_TEST_POSTGRES")
            ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

        /// <summary>
        /// Format "N" gives 32 lowercase hex digits without hyphens, so the name works as an
        /// unquoted identifier and differs on every run.
        /// </summary>
        private readonly string _name = "continua_test_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// NextId increments before it returns, so the first id handed out is 1001, and Interlocked
        /// keeps concurrent callers from getting the same id.
        /// </summary>
        private int _lastId = 1000;

        public DatabaseFixture()
        {
            // The database has to exist before the connection string below can open it and the
            // migrations can run.
            Execute(Server, "CREATE DATABASE " + _name);
            // Keeps the server settings and only adds the new database name.
            ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;
            // Migration messages are passed to a callback that ignores them.
            MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, ConnectionString, null, (type, message) => { });
        }

        public string ConnectionString { get; }

        public ILogger Log { get; } = new CompositeLogger(new ILogger[0]);

        public DatabaseType DbType => DatabaseType.PostgreSQL;

        /// <summary>
        /// The data classes must use NewConnection instead.
        /// </summary>
        public IDatabase Open() => throw new NotSupportedException("No NHibernate session factory in these tests.");

        /// <summary>
        /// Each call opens a new connection, which the caller owns and must dispose.
        /// </summary>
        public IDatabaseConnection NewConnection() => new OpenConnection(ConnectionString);

        public int NextId() => Interlocked.Increment(ref _lastId);

        public void Insert(string table, object row)
        {
            // Column names come from the row object's property names, and Dapper binds the @
            // parameters from the same properties; new { id, name } becomes INSERT INTO t (id,
            // name) VALUES (@id, @name).
            var names = row.GetType().GetProperties().Select(p => p.Name).ToList();
            Run(c => c.Execute($"INSERT INTO {table} ({string.Join(", ", names)}) VALUES ({string.Join(", ", names.Select(n => "@" + n))})", row));
        }

        /// <summary>
        /// ToList reads every row before Run disposes the connection.
        /// </summary>
        public List<T> Query<T>(string sql, object param = null) => Run(c => c.Query<T>(sql, param).ToList());

        /// <summary>
        /// A project with one configuration, its statistics, variable namespaces, a version with two
        /// stage definitions and a user.
        /// </summary>
        public Seed NewConfiguration(string name = "Config", Guid? projectId = null)
        {
            var seed = new Seed { ProjectId = projectId ?? Guid.NewGuid(), ConfigurationId = Guid.NewGuid(), VersionId = Guid.NewGuid(), StatisticsId = Guid.NewGuid(),
                ProjectNamespaceId = Guid.NewGuid(), NamespaceId = Guid.NewGuid(), UserId = Guid.NewGuid(), StageIds = new[] { Guid.NewGuid(), Guid.NewGuid() } };
            // Without a projectId, a new project and its namespace are inserted; with one, the
            // existing project is reused and its namespace id is read, so the new configuration's
            // namespace sits under it.
            if (projectId == null)
            {
                // The namespace goes in first because the project row refers to it.
                Insert("core_variablenamespace", new { id = seed.ProjectNamespaceId, name = "Project" });
                Insert("core_project", new { id = seed.ProjectId, name = "Project " + name, slug = "p-" + seed.ProjectId, namelower = "project " + name.ToLower(), namesortcode = name, variablenamespaceid = seed.ProjectNamespaceId });
            }
            else
            {
                seed.ProjectNamespaceId = Query<Guid>("SELECT variablenamespaceid FROM core_project WHERE id = @projectId", new { projectId }).Single();
            }
            Insert("core_variablenamespace", new { id = seed.NamespaceId, name, parentnamespaceid = seed.ProjectNamespaceId });
            Insert("builds_configurationstatistics", new { id = seed.StatisticsId, total = 7, success = 5, failure = 2 });
            // The configuration is inserted without its latest version, because the version row
            // refers to the configuration; the UPDATE below fills it in once both exist, binding
            // @VersionId and @ConfigurationId from the Seed's properties.
            Insert("builds_configuration", new { id = seed.ConfigurationId, name, namelower = name.ToLower(), namesortcode = name, statisticsid = seed.StatisticsId, projectid = seed.ProjectId, variablenamespaceid = seed.NamespaceId });
            Insert("builds_configurationversion", new { id = seed.VersionId, version = 1, configurationid = seed.ConfigurationId });
            Run(c => c.Execute("UPDATE builds_configuration SET latestconfigurationversionid = @VersionId WHERE id = @ConfigurationId", seed));
            // Two stage definitions, Stage0 and Stage1, with stage orders 0 and 1.
            for (var i = 0; i < seed.StageIds.Length; i++)
                Insert("builds_stagedefinition", new { id = seed.StageIds[i], name = "Stage" + i, artifactrules = "", workspacerules = "", workspacerepositoryrules = "", stageorder = i, projectid = seed.ProjectId, configurationversionid = seed.VersionId });
            // The security entity row with the same id has to exist before the user row.
            Insert("core_securityentity", new { id = seed.UserId });
            // Suffixing the user id keeps the username distinct when several seeds are created.
            Insert("core_user", new { id = seed.UserId, firstname = "Ada", lastname = "Lovelace", email = "ada@localhost", username = "ada" + seed.UserId.ToString("N") });
            return seed;
        }

        /// <summary>
        /// A build row whose state, summary state and success are set by Build.SetState, as the
        /// build manager sets them.
        /// </summary>
        public int NewBuild(Seed seed, Modules.Builds.Common.BuildState state, DateTime? finished = null, string version = null, Guid? workspaceId = null, Guid? userId = null)
        {
            // An in-memory build, never saved, is used only so that SetState derives state,
            // summary state and success as the server does.
            var build = new Modules.Builds.Build(new Modules.Builds.Configuration(new Core.Entities.Project("P", new Shared.Variables.VariableNamespace("Application")), "C", null, null).Latest);
            build.SetState(state);
            // The id is also the build number and the default version; id 1001 gives "1.0.1001".
            var id = NextId();
            var namespaceId = Guid.NewGuid();
            Insert("core_variablenamespace", new { id = namespaceId, name = "Build", parentnamespaceid = seed.NamespaceId });
            // Created and started fall 5 and 4 minutes before finished; with no finished time, all
            // three are null.
            Insert("builds_build", new
            {
                id, buildnumber = id, version = version ?? "1.0." + id, created = finished?.AddMinutes(-5), started = finished?.AddMinutes(-4), finished,
                state = (int)build.State, summarystate = (int)build.SummaryState, buildsuccess = build.BuildSuccess,
                configurationversionid = seed.VersionId, configurationid = seed.ConfigurationId, variablenamespaceid = namespaceId, workspaceid = workspaceId, userid = userId
            });
            return id;
        }

        public void Dispose()
        {
            // Pooled connections to the test database are released first; WITH (FORCE) also ends
            // any sessions that are still open so the drop can go ahead.
            NpgsqlConnection.ClearAllPools();
            Execute(Server, "DROP DATABASE IF EXISTS " + _name + " WITH (FORCE)");
        }

        /// <summary>
        /// Every helper call opens its own connection and disposes it once the action returns.
        /// </summary>
        private T Run<T>(Func<IDbConnection, T> action)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                return action(connection);
            }
        }

        /// <summary>
        /// Takes a connection string so it can reach the server without the test database, which
        /// create and drop require.
        /// </summary>
        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                connection.Execute(sql);
            }
        }

        /// <summary>
        /// ProjectNamespaceId has a setter because NewConfiguration overwrites it when it reuses a
        /// project.
        /// </summary>
        public sealed class Seed
        {
            public Guid ProjectId { get; set; }
            public Guid ConfigurationId { get; set; }
            public Guid VersionId { get; set; }
            public Guid StatisticsId { get; set; }
            public Guid ProjectNamespaceId { get; set; }
            public Guid NamespaceId { get; set; }
            public Guid UserId { get; set; }
            public Guid[] StageIds { get; set; }
        }

        /// <summary>
        /// An open Npgsql connection, as the server's connection provider hands it out.
        /// </summary>
        private sealed class OpenConnection : IDatabaseConnection
        {
            private readonly NpgsqlConnection _connection;

            /// <summary>
            /// The connection is opened here, so Connection is usable as soon as the object exists;
            /// Dispose closes it.
            /// </summary>
            public OpenConnection(string connectionString)
            {
                _connection = new NpgsqlConnection(connectionString);
                _connection.Open();
            }

            public IDbConnection Connection => _connection;

            public DatabaseType DbType => DatabaseType.PostgreSQL;

            public IEnumerable<T> Query<T>(string sql, object param) => _connection.Query<T>(sql, param);

            public void Dispose() => _connection.Dispose();
        }
    }
}

/*
 * Integration tests for the database migrations on a live PostgreSQL server. Each test creates a
 * throwaway database through TestDatabase and migrates it, either with MigrationRunner.Execute or
 * with MigrateTo, which builds the same FluentMigrator runner but can stop at a version or roll
 * back. The tests then check the messages Execute reports, or query the schema and data through
 * Query. PostgresVersions derives the expected version list from the migration attributes in the
 * assembly, so it follows whatever migrations are present. Disposing TestDatabase drops the
 * database, after clearing Npgsql's connection pools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Migrations;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Conventions;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using MigrationRunner = Continua.Migrations.MigrationRunner;

namespace Continua.Tests.Migrations
{
    /// <summary>
    /// Runs the database migrations against PostgreSQL. CONTINUA_TEST_POSTGRES holds the connection
    /// string of the server (default: localhost, user and password postgres); each test creates
    /// its own database there and drops it afterwards.
    /// </summary>
    public class MigrationRunnerTests
    {
        /// <summary>
        /// This string names no database; it is used directly only for CREATE and DROP DATABASE,
        /// and TestDatabase adds its own database name for everything else.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("CONTINUA_TEST_POSTGRES")
            ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

        [Fact]
        public void AppliesEveryMigrationOnceAndCreatesWhatTheMappingsRead()
        {
            using (var database = new TestDatabase())
            {
                var reported = new List<string>();
                // A null file name makes Execute apply the migrations to the database; the
                // callback keeps only the message text.
                MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, null, (type, message) => reported.Add(message));

                var versions = PostgresVersions();
                // Only messages shaped like "148: Name migrated" count, and each one yields its
                // leading version number.
                var migrated = reported.Select(m => Regex.Match(m, @"^(\d+): \S+ migrated$")).Where(m => m.Success);
                // The comparison is ordered, so each PostgreSQL migration must be reported once,
                // in ascending version order.
                Assert.Equal(versions, migrated.Select(m => long.Parse(m.Groups[1].Value)));
                Assert.Equal(versions, database.Query<long>("select version from versioninfo order by version"));

                reported.Clear();
                // A second run on the migrated database must apply nothing, yet still report
                // completion.
                MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, null, (type, message) => reported.Add(message));
                Assert.DoesNotContain(reported, m => m.EndsWith(" migrating"));
                Assert.Contains("Database migrations completed.", reported);

                var columns = database.Query<string>("select table_name || '.' || column_name from information_schema.columns where table_schema = 'public'");
                // Columns of views appear in information_schema.columns too; every listed
                // table.column must exist, and the database may hold more.
                Assert.Subset(new HashSet<string>(columns), new HashSet<string>
                {
                    "builds_build.summarystate", "builds_build.state", "builds_build.startedfrombuildid", "builds_build.cleanedup",
                    "builds_stage.buildid", "builds_stage.stagedefinitionid", "builds_stage.requeuedbyuserid",
                    "builds_changeset.branchid", "builds_repositorybranch.path", "builds_configrepodefaultbranch.defaultbranchexpression",
                    "builds_buildreportdef.includefiles", "builds_buildsummary_view.firsttagtype", "builds_buildsummaryhistory_view.firsttagtype",
                    "core_user.username", "core_user.archived", "core_project.namesortcode"
                });
            }
        }

        [Fact]
        public void ThePrivateMessagePublisherStaysEnabled()
        {
            using (var database = new TestDatabase())
            {
                MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, null, (type, message) => { });

                // Exactly one publisher row of that name must exist, and it must be enabled.
                Assert.Equal(new[] { true }, database.Query<bool>("select enabled from core_publisher where name = 'Private Message'"));
            }
        }

        [Fact]
        public void WithAFileNameWritesTheSqlAndLeavesTheDatabaseEmpty()
        {
            using (var database = new TestDatabase())
            {
                // A GUID file name keeps parallel runs apart, and the finally block removes the
                // file even when an assertion fails.
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sql");
                try
                {
                    // Given a file name, Execute writes the SQL script there instead of running
                    // it, so the public schema must stay without tables.
                    MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, file, (type, message) => { });

                    var sql = File.ReadAllText(file);
                    Assert.Contains("CREATE TABLE \"public\".\"core_user\"", sql);
                    Assert.Contains("CREATE TABLE \"public\".\"builds_build\"", sql);
                    Assert.Empty(database.Query<string>("select table_name from information_schema.tables where table_schema = 'public'"));
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void AnUpgradeKeepsEachAgentsSharedResourceItemAsItsQuota()
        {
            using (var database = new TestDatabase())
            {
                // At version 148, quota and agentid still sit on each shared resource item, so the
                // rows below use that older shape before the full upgrade runs.
                MigrateTo(database.ConnectionString, 148);
                Guid resource = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
                foreach (var agent in new[] { first, second })
                    database.Execute("insert into builds_agent (id, address, hostname, port, version, lastactive) values (@p0, 'localhost', @p1, 9002, '1.0', now())", agent, agent.ToString());
                database.Execute("insert into core_sharedresource (id, namespace, name, type, foragent) values (@p0, 'Tools', 'Compilers', 1, true)", resource);
                // Two items with the same label for two agents: @p1 is the resource, @p0/@p2 the
                // first item and agent, and @p3/@p4 the second.
                database.Execute("insert into core_sharedresourceitem (id, label, sharedresourceid, quota, agentid) values (@p0, 'x86', @p1, 2, @p2), (@p3, 'x86', @p1, 3, @p4)",
                    Guid.NewGuid(), resource, first, Guid.NewGuid(), second);

                MigrationRunner.Execute(MigrationRunner.DatabaseType.Postgres, database.ConnectionString, null, (type, message) => { });

                // The two items merge into one "x86" item; initcap turns the boolean text "true"
                // into "True".
                Assert.Equal(new[] { "x86 True" }, database.Query<string>("select label || ' ' || initcap(foragent::text) from core_sharedresourceitem"));
                // Ordering by quota lists the first agent (2) before the second (3).
                Assert.Equal(new[] { first + " 2", second + " 3" },
                    database.Query<string>("select q.agentid || ' ' || q.quota from core_sharedresourceitemquota q join core_sharedresourceitem i on i.id = q.sharedresourceitemid order by q.quota"));
            }
        }

        [Fact]
        public void RollingBackTheFirstMigrationDropsEveryTableItMade()
        {
            using (var database = new TestDatabase())
            {
                // Migrating up to version 0 and rolling one step back applies the earliest
                // migration and then undoes it.
                MigrateTo(database.ConnectionString, 0, rollBack: true);

                Assert.Empty(database.Query<string>("select table_name from information_schema.tables where table_schema = 'public'"));
            }
        }

        /// <summary>
        /// Applies the migrations up to version, as MigrationRunner.Execute applies them all, and
        /// if asked rolls the last of them back.
        /// </summary>
        private static void MigrateTo(string connectionString, long version, bool rollBack = false)
        {
            // The runner is configured like Execute's: the project's convention set, migrations
            // from the MigrationRunner assembly, its VersionTable, and the "PostgreSQL" tag so
            // that migrations tagged only for other databases are skipped.
            using (var services = new ServiceCollection().AddFluentMigratorCore()
                .AddSingleton<IConventionSet, ContinuaConventionSet>()
                .ConfigureRunner(builder => builder.AddPostgres().WithGlobalConnectionString(connectionString)
                    .WithMigrationsIn(typeof(MigrationRunner).Assembly).WithVersionTable(new VersionTable()))
                .Configure<RunnerOptions>(options => options.Tags = new[] { "PostgreSQL" })
                .BuildServiceProvider())
            {
                services.GetRequiredService<IMigrationRunner>().MigrateUp(version);
                if (rollBack)
                    services.GetRequiredService<IMigrationRunner>().Rollback(1);
            }
        }

        /// <summary>
        /// The versions of the migration assembly, less those tagged for SQL Server alone.
        /// </summary>
        private static List<long> PostgresVersions()
        {
            // Only the class's own MigrationAttribute counts; untagged migrations are kept, and
            // sorting matches the order in which Execute reports them.
            return typeof(MigrationRunner).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(MigrationAttribute), false).Any())
                .Where(t => !t.GetCustomAttributes(typeof(TagsAttribute), false).Cast<TagsAttribute>().SelectMany(a => a.TagNames).Contains("SQLServer"))
                .Select(t => ((MigrationAttribute)t.GetCustomAttributes(typeof(MigrationAttribute), false)[0]).Version)
                .OrderBy(v => v)
                .ToList();
        }

        internal sealed class TestDatabase : IDisposable
        {
            /// <summary>
            /// The "N" format has no dashes and is lowercase hex, so the name can stand unquoted in
            /// CREATE and DROP DATABASE.
            /// </summary>
            private readonly string _name = "continua_test_" + Guid.NewGuid().ToString("N");

            public TestDatabase()
            {
                Execute(Server, "CREATE DATABASE " + _name);
                // Same host and credentials as Server, pointed at the new database.
                ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;
            }

            public string ConnectionString { get; }

            public void Execute(string sql, params object[] values)
            {
                Execute(ConnectionString, sql, values);
            }

            /// <summary>
            /// Reads only the first column of each row and casts it to T, so T must be the type
            /// Npgsql returns, such as long for bigint or bool for boolean.
            /// </summary>
            public List<T> Query<T>(string sql)
            {
                var result = new List<T>();
                using (var connection = new NpgsqlConnection(ConnectionString))
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            result.Add((T)reader.GetValue(0));
                }
                return result;
            }

            /// <summary>
            /// MigrationRunner.Execute leaves its connection open, so the drop forces it closed.
            /// </summary>
            public void Dispose()
            {
                // Clearing the pools closes pooled idle connections to this database; WITH (FORCE)
                // ends any that remain, so the drop is not blocked.
                NpgsqlConnection.ClearAllPools();
                Execute(Server, "DROP DATABASE IF EXISTS " + _name + " WITH (FORCE)");
            }

            private static void Execute(string connectionString, string sql, params object[] values)
            {
                using (var connection = new NpgsqlConnection(connectionString))
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    // Values bind by position as p0, p1 and so on, matching the @p0, @p1
                    // placeholders in the SQL.
                    for (var i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("p" + i, values[i]);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}

/*
 * Builds the single NHibernate session factory that the process shares and opens
 * NHibernateDatabase units of work from it. The configuration, mapping assemblies, expanded
 * connection string and session factory are static, so every instance shares them. Calls must
 * register each module's mappings first, then InitialiseDatabase, then Open. InitialiseDatabase
 * reads the connection string and dialect, picks the DatabaseType and a date-time convention from
 * the dialect, and builds the factory with Fluent NHibernate. GetConnection and CloseConnection
 * borrow raw connections from the same connection provider.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using FluentNHibernate.Cfg;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Event;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Continua.Shared.Data.Hibernate
{
    // Continua.ISessionFactory and the Continua.Shared.Configuration namespace would hide the
    // NHibernate types here.
    using ISessionFactory = NHibernate.ISessionFactory;
    using Configuration = NHibernate.Cfg.Configuration;

    public sealed class NHibernateDatabaseFactory : IDatabaseFactory, IDatabaseFactoryInit
    {
        // Support for different dialects for different database providers:
        public const string Sql2012Dialect = "NHibernate.Dialect.MsSql2012Dialect";
        /// <summary>
        /// Sql2005Dialect is not among the values InitialiseDatabase accepts, so configuring it
        /// raises the unsupported-dialect DatabaseException.
        /// </summary>
        public const string Sql2008Dialect = "NHibernate.Dialect.MsSql2008Dialect";
        public const string Sql2005Dialect = "NHibernate.Dialect.MsSql2005Dialect";
        public const string PostgreSQL81 = "NHibernate.Dialect.PostgreSQL81Dialect";
        public const string PostgreSQL82 = "NHibernate.Dialect.PostgreSQL82Dialect";
        public const string PostgreSQL83 = "NHibernate.Dialect.PostgreSQL83Dialect";
        public const string PostgreSQL = "NHibernate.Dialect.PostgreSQLDialect";

        private static ISessionFactory _sessionFactory;
        /// <summary>
        /// Configure() loads the default NHibernate configuration when the type is first used. Its
        /// properties supply the dialect and connection string and are changed in place by
        /// InitialiseDatabase.
        /// </summary>
        private static readonly Configuration _configuration = new Configuration().Configure();
        private static readonly List<Assembly> _moduleMappings = new List<Assembly>();
        /// <summary>
        /// Cache filled by the first successful TryGetExpandedConnectionString; later calls return
        /// it without rereading the configuration.
        /// </summary>
        private static string _expandedConnectionString;
        private readonly ILogger _log;
        /// <summary>
        /// Assigned only inside InitialiseDatabase's build branch; until then it holds the enum
        /// default, SQLServer2005.
        /// </summary>
        private DatabaseType _dbType;

        public NHibernateDatabaseFactory(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Requires a completed InitialiseDatabase; each call opens a new session that already has
        /// a transaction begun.
        /// </summary>
        public IDatabase Open()
        {
            if (_sessionFactory == null)
            {
                throw new InvalidOperationException("SessionFactory is null");
            }
            return new NHibernateDatabase(_sessionFactory, _dbType, _log);
        }

        public IDatabaseConnection NewConnection()
        {
            return new ConnectionWrapper(_dbType);
        }

        public DatabaseType DbType => _dbType;

        /// <summary>
        /// Assemblies must be registered before InitialiseDatabase, because BuildSessionFactory
        /// reads this list once and later registration throws.
        /// </summary>
        public void RegisterMappings(Assembly assembly)
        {
            if (_sessionFactory != null)
            {
                throw new InvalidOperationException("Mappings can not be registered after the session factory has already been created.");
            }
            _moduleMappings.Add(assembly);
        }

        public void InitialiseDatabase(EntityEventListener entityEventListener)
        {
            //Create a new session factory so that the configuration is accessible in the Open() method
            if (_sessionFactory == null)
            {
                var configuration = _configuration;

                //Register the event listeners
                if (entityEventListener != null)
                {
                    // These assignments replace any listeners the configuration held for the same
                    // events, making entityEventListener the only one. Post-commit events fire
                    // only after a transaction commits.
                    configuration.EventListeners.PostCommitUpdateEventListeners = new IPostUpdateEventListener[] { entityEventListener };
                    configuration.EventListeners.PostCommitInsertEventListeners = new IPostInsertEventListener[] { entityEventListener };
                    configuration.EventListeners.PostCommitDeleteEventListeners = new IPostDeleteEventListener[] { entityEventListener };
                    configuration.EventListeners.PostCollectionUpdateEventListeners = new IPostCollectionUpdateEventListener[] { entityEventListener };
                }

                var useDateTime2 = false;
                var useTimestamp = false;

                // PostgreSQL is the default when no connection string or no dialect is configured;
                // the dialect is inspected only when a connection string is present.
                _dbType = DatabaseType.PostgreSQL;
                if (TryGetExpandedConnectionString(out var connectionString))
                {
                    // The expanded string replaces the raw one, so environment variables and the
                    // SQL Server retry count take effect in the built factory.
                    configuration.Properties["connection.connection_string"] = connectionString;
                    if (TryGetDialect(out var dialect))
                    {
                        // Matching ignores case, so "nhibernate.dialect.mssql2008dialect" also
                        // selects SQLServer2008 with DateTime2 columns.
                        if (string.Equals(dialect, Sql2008Dialect, StringComparison.OrdinalIgnoreCase))
                        {
                            useDateTime2 = true;
                            _dbType = DatabaseType.SQLServer2008;
                        }
                        else if (string.Equals(dialect, Sql2012Dialect, StringComparison.OrdinalIgnoreCase))
                        {
                            useDateTime2 = true;
                            _dbType = DatabaseType.SQLServer2012;
                        }
                        else if (string.Equals(dialect, PostgreSQL, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(dialect, PostgreSQL81, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(dialect, PostgreSQL82, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(dialect, PostgreSQL83, StringComparison.OrdinalIgnoreCase))
                        {
                            _dbType = DatabaseType.PostgreSQL;
                            useTimestamp = true;
                        }
                        else
                        {
                            throw new DatabaseException("An unsupported database dialect " + dialect +
                                                    " was found in the server configuration file.");
                        }
                    }
                }

                try
                {
                    // Mappings come from each assembly registered so far. The foreign-key and enum
                    // conventions apply to every database, and at most one date-time convention is
                    // added, since no branch above sets both flags.
                    _sessionFactory = Fluently.Configure(configuration).Mappings(m =>
                    {
                        //Mappings for each module
                        _moduleMappings.ForEach(a => m.FluentMappings.AddFromAssembly(a));

                        m.FluentMappings.Conventions.Add<CustomForeignKeyConvention>(new CustomForeignKeyConvention());
                        m.FluentMappings.Conventions.Add<EnumConvention>(new EnumConvention());

                        if (useDateTime2)
                        {
                            m.FluentMappings.Conventions.Add<DateTime2Convention>(new DateTime2Convention());
                        }
                        if (useTimestamp)
                        {
                            m.FluentMappings.Conventions.Add<TimestampConvention>(new TimestampConvention());
                        }
                    }).BuildSessionFactory();
                }
                catch (FluentConfigurationException e)
                {
                    var msg = new StringBuilder();
                    msg.Append(e.Message);
                    // Each potential reason goes on its own line after a header, giving for two
                    // reasons "message\nPotential Reasons: \nA\nB".
                    if (e.PotentialReasons.Count > 0)
                    {
                        msg.Append("\nPotential Reasons: ");
                        foreach (var pr in e.PotentialReasons)
                        {
                            msg.Append("\n" + pr);
                        }
                    }
                    var msgString = msg.ToString();
                    _log.Error("NHibernateDatabase Factory", "Error while initialising database: {0}. Details: {1}", msgString, e.ToDetailedString());
                    // Rethrowing leaves _sessionFactory null, so Open keeps failing and a later
                    // InitialiseDatabase call would attempt the build again.
                    throw;
                }
            }
        }

        public static bool TryGetDialect(out string dialect)
        {
            return _configuration.Properties.TryGetValue("dialect", out dialect);
        }

        /// <summary>
        /// Returns false with a null string when the configuration has no connection string.
        /// Otherwise it expands and adjusts the string once and caches the result for every later
        /// call.
        /// </summary>
        public static bool TryGetExpandedConnectionString(out string connectionString)
        {
            if (_expandedConnectionString != null)
            {
                connectionString = _expandedConnectionString;
                return true;
            }
            if (_configuration.Properties.TryGetValue("connection.connection_string", out connectionString))
            {
                // %NAME% tokens are replaced with the environment variable's value, so
                // "Server=%DB_HOST%" takes the value of DB_HOST; names that are not defined are
                // left as written.
                connectionString = System.Environment.ExpandEnvironmentVariables(connectionString);
                connectionString = ApplyConnectionResiliency(connectionString);
                _expandedConnectionString = connectionString;
                return true;
            }
            connectionString = null;
            return false;
        }

        /// <summary>
        /// Changes only SQL Server dialects, those starting with NHibernate.Dialect.MsSql; for any
        /// other dialect, or none, the string passes through untouched.
        /// </summary>
        private static string ApplyConnectionResiliency(string connectionString)
        {
            if (!TryGetDialect(out var dialect) || dialect == null || !dialect.StartsWith("NHibernate.Dialect.MsSql", StringComparison.OrdinalIgnoreCase))
            {
                return connectionString;
            }

            try
            {
                var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                // SqlConnectionStringBuilder reports 1 when the keyword is absent. A missing
                // value, 0 or 1 therefore becomes 10, while an explicit 3 is kept. The rebuilt
                // string may differ in keyword spelling and order from the input.
                if (builder.ConnectRetryCount <= 1)
                {
                    builder.ConnectRetryCount = 10;
                }
                return builder.ConnectionString;
            }
            catch
            {
                // A string the builder cannot parse is returned unchanged, leaving any error to
                // surface when a connection is opened.
                return connectionString;
            }
        }

        /// <summary>
        /// Returns null before InitialiseDatabase has built the factory; otherwise it borrows a
        /// connection from the session factory's connection provider, which it reaches by casting
        /// to SessionFactoryImpl.
        /// </summary>
        internal static DbConnection GetConnection()
        {
            if (_sessionFactory == null)
            {
                return null;
            }
            try
            {
                return ((NHibernate.Impl.SessionFactoryImpl)_sessionFactory).ConnectionProvider.GetConnection();
            }
            catch (Exception ex) when (ex.IsDatabaseUnavailable())
            {
                throw new DatabaseUnavailableException("The database is currently unavailable.", ex);
            }
        }

        /// <summary>
        /// Returns a connection obtained from GetConnection to the same provider; before the
        /// factory exists it does nothing.
        /// </summary>
        internal static void CloseConnection(DbConnection connection)
        {
            if (_sessionFactory == null)
            {
                return;
            }
            ((NHibernate.Impl.SessionFactoryImpl)_sessionFactory).ConnectionProvider.CloseConnection(connection);
        }
    }
}

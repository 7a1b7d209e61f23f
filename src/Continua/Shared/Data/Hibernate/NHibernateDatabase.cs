/*
 * Wraps one NHibernate session and keeps a transaction open on it for the life of the object. The
 * constructor opens the session and begins the first transaction. A successful SaveChanges, and
 * every RollbackTransaction, ends the current transaction and immediately begins another. The
 * query, load and write methods first call EnsureTransaction, which starts a transaction only when
 * the previous one was disposed and cleared, as after a failed commit or Disconnect. Starting a
 * transaction is retried on a small set of deadlock-style errors, while failures recognised as
 * database unavailability become DatabaseUnavailableException, which ReconnectWaitingForDatabase
 * catches to wait and try again. Cache eviction goes to the session factory's shared second-level
 * cache, and Dispose rolls back uncommitted work before closing the session.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Linq;
using System;
using System.Linq;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Core.EntityInterfaces;
using NHibernate.Engine;
using NHibernate.Persister.Entity;
using NHibernate.Proxy;

namespace Continua.Shared.Data.Hibernate
{
    // Continua.ISession and Continua.ISessionFactory would hide the NHibernate types here.
    using ISession = NHibernate.ISession;
    using ISessionFactory = NHibernate.ISessionFactory;

    public sealed class NHibernateDatabase : IDatabase, IDatabaseNH
    {
        private readonly DatabaseType _databaseType;
        private readonly ILogger _log;

        /// <summary>
        /// Opened in the constructor and set to null only by Dispose, so members that use it
        /// without a null check require that the instance has not been disposed.
        /// </summary>
        public ISession Session { get; private set; }
        public ISessionFactory SessionFactory { get; private set; }
        /// <summary>
        /// Null between a failed commit, a Disconnect or a Dispose and the next EnsureTransaction;
        /// HasTransaction reports exactly this state.
        /// </summary>
        public ITransaction Transaction { get; private set; }

        public NHibernateDatabase(ISessionFactory sessionFactory, DatabaseType dbtype, ILogger log)
        {
            SessionFactory = sessionFactory;
            _databaseType = dbtype;
            _log = log;
            Session = sessionFactory.OpenSession();
            // Because the transaction is begun here, a newly constructed instance holds a live
            // transaction unless this call throws.
            BeginInitialTransaction();
        }

        /// <summary>
        /// depth counts the retries already made. Worked through: a failure at depth 0 sleeps and
        /// retries at depth 1, and so on. A failure at depth 5 raises depth to 6 and rethrows,
        /// giving six attempts in all.
        /// </summary>
        private void BeginInitialTransaction(int depth = 0)
        {
            try
            {
                Transaction = Session.BeginTransaction();
            }
            catch (Exception ex)
            {
                // Checked before the transient test, so an unavailable database fails at once as
                // DatabaseUnavailableException instead of being retried six times.
                if (ex.IsDatabaseUnavailable())
                {
                    throw new DatabaseUnavailableException("The database is currently unavailable.", ex);
                }

                // Only errors that IsRetryableTransient accepts are retried; any other exception
                // propagates unchanged from the first attempt.
                if (!IsRetryableTransient(ex))
                {
                    throw;
                }

                _log.Debug(
                    "NHibernate",
                    "An error occurred while creating the initial nHibernate transaction.{0} {1} Error: {2}.",
                    depth > 0 ? $" Have retried {depth} times." : string.Empty,
                    depth < 5 ? "Retrying after half second delay." : "Rethrowing exception to calling method.",
                    ex.ToDetailedString());
                // The sleep also runs on the final failure, before the rethrow, so six failing
                // attempts spend three seconds asleep in total.
                System.Threading.Thread.Sleep(500);
                depth++;

                if (depth < 6)
                {
                    // The retry runs inside this catch block, so if it fails for good, its own
                    // exception travels straight out to the caller rather than this one.
                    BeginInitialTransaction(depth);
                }
                else
                {
                    throw;
                }
            }
        }

        //When transaction is null, makes a new transaction
        //Does nothing if transaction is already instantiated
        private void EnsureTransaction(int depth = 0)
        {
            // Same retry scheme as BeginInitialTransaction: up to six attempts, 500 ms apart, only
            // for errors IsRetryableTransient accepts, with unavailability converted first.
            try
            {
                // An existing transaction is kept, so consecutive reads and writes share one
                // transaction until SaveChanges or RollbackTransaction replaces it.
                if (Transaction == null)
                {
                    Transaction = Session.BeginTransaction();
                }
            }
            catch (Exception ex)
            {
                if (ex.IsDatabaseUnavailable())
                {
                    throw new DatabaseUnavailableException("The database is currently unavailable.", ex);
                }

                if (!IsRetryableTransient(ex))
                {
                    throw;
                }

                _log.Debug(
                    "NHibernate",
                    "An error occurred while creating an new nHibernate transaction.{0} {1} Error: {2}.",
                    depth > 0 ? $" Have retried {depth} times." : string.Empty,
                    depth < 5 ? "Retrying after half second delay." : "Rethrowing exception to calling method.",
                    ex.ToDetailedString());
                System.Threading.Thread.Sleep(500);
                depth++;

                if (depth < 6)
                {
                    EnsureTransaction(depth);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Walks the exception and every InnerException below it. It returns true as soon as one is
        /// a SqlException with Number 1205, or exposes a string SqlState equal to 40P01 or 40001.
        /// It returns false when the chain ends without a match.
        /// </summary>
        private static bool IsRetryableTransient(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is SqlException sqlEx && sqlEx.Number == 1205)
                {
                    return true;
                }

                // SqlState is looked up by reflection, so any exception type with a public
                // property of that name is matched without a compile-time reference to its
                // provider; a non-string or null value simply does not match.
                var sqlStateProperty = current.GetType().GetProperty("SqlState");
                if (sqlStateProperty?.GetValue(current) is string sqlState
                    && (string.Equals(sqlState, "40P01", StringComparison.Ordinal) ||
                        string.Equals(sqlState, "40001", StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        public DatabaseType DatabaseType => _databaseType;

        public bool HasTransaction() => Transaction != null;

        /// <summary>
        /// Whether or not a transaction existed, the method ends by clearing the session and
        /// beginning a fresh transaction. The exception is when it throws first: on a missing
        /// transaction without ignoreMissingTransaction, or on a rollback error without it.
        /// </summary>
        public void RollbackTransaction(bool ignoreMissingTransaction = false)
        {
            if (Transaction != null)
            {
                try
                {
                    Transaction.Rollback();
                }
                catch (Exception ex)
                {
                    // With ignoreMissingTransaction set, a failing rollback is only logged, and
                    // the transaction is still disposed and replaced below.
                    if (ignoreMissingTransaction)
                    {
                        _log.Debug("Rollback Transaction", "An error occurred while rollbacking a transaction: " + ex.ToDetailedString());
                    }
                    else
                    {
                        throw;
                    }
                }
                Transaction.Dispose();
                Transaction = null;
            }
            else if (!ignoreMissingTransaction)
            {
                throw new Exception("Rollback called when session has no transaction!");
            }
            // Clearing detaches every entity loaded in the session, so objects obtained before the
            // rollback no longer track changes and must be reloaded or merged.
            Session.Clear();
            Transaction = Session.BeginTransaction();
        }

        public void SaveChanges()
        {
            // Captured before the commit so that a failure log shows the code that called
            // SaveChanges rather than the commit's internal stack; it is built on every call,
            // successful or not.
            var stackTrace = new StackTrace(true);
            if (Transaction != null)
            {
                var stopWatch = Stopwatch.StartNew();
                try
                {
                    Transaction.Commit();
                }
                catch (Exception e)
                {
                    var commitTime = stopWatch.ElapsedMilliseconds;
                    _log.Error("NHibernateDatabase.SaveChanges",
                                "Error: Could not commit transaction: {0}, Pre-commit call stack: {1}, Commit time {2}ms",
                                e.ToDetailedString(), stackTrace, commitTime);
                    // After a failed commit the transaction is rolled back, then disposed and
                    // nulled by the finally block, and the exception is rethrown without beginning
                    // a new one. The next call that runs EnsureTransaction starts it.
                    Transaction.Rollback();
                    throw;
                }
                finally
                {
                    Transaction.Dispose();
                    Transaction = null;
                }
                //Create a fresh transaction.
                Transaction = Session.BeginTransaction();
                return;
            }
            throw new Exception("SaveChanges called but session has no transaction");
        }
        /// <summary>
        /// Each enabled option is layered on with its own WithOptions call. Caching defaults to on,
        /// while a timeout of 0 or less and a null cache region leave NHibernate's defaults in
        /// place. The returned query is deferred and runs in whatever transaction is current when
        /// it is enumerated.
        /// </summary>
        public IQueryable<T> Query<T>(bool cacheable = true, string cacheRegion = null, int commandTimeoutInSeconds = 0, bool readOnly = false)
        {
            EnsureTransaction();
            var query = Session.Query<T>();
            if (cacheable)
                query = query.WithOptions(o => o.SetCacheable(true).SetCacheMode(NHibernate.CacheMode.Normal));
            if (cacheRegion != null)
                query = query.WithOptions(o => o.SetCacheRegion(cacheRegion));
            if (commandTimeoutInSeconds > 0)
                query = query.WithOptions(o => o.SetTimeout(commandTimeoutInSeconds));
            if (readOnly)
                query = query.WithOptions(o => o.SetReadOnly(readOnly));
            return query;
        }
        /// <summary>
        /// Session.Get returns the tracked instance or reads the row, and yields null when no row
        /// matches. Load, below, may instead return an uninitialised proxy that fails only when
        /// first used.
        /// </summary>
        public T Get<T>(object id)
        {
            EnsureTransaction();
            return Session.Get<T>(id);
        }
        public T Load<T>(object id)
        {
            EnsureTransaction();
            return Session.Load<T>(id);
        }
        public IQuery CreateQuery(string queryString)
        {
            EnsureTransaction();
            return Session.CreateQuery(queryString);
        }
        public ISQLQuery CreateSQLQuery(string queryString)
        {
            EnsureTransaction();
            return Session.CreateSQLQuery(queryString);
        }
        public IQueryOver<T, T> QueryOver<T>() where T : class
        {
            EnsureTransaction();
            return Session.QueryOver<T>();
        }
        /// <summary>
        /// Returns a detached QueryOver that is not tied to this session, yet it still calls
        /// EnsureTransaction like the session-bound builders.
        /// </summary>
        public NHibernate.Criterion.QueryOver<T, T> Of<T>() where T : class
        {
            EnsureTransaction();
            return NHibernate.Criterion.QueryOver.Of<T>();
        }
        public IQueryOver<T, T> QueryOver<T>(string entityName) where T : class
        {
            EnsureTransaction();
            return Session.QueryOver<T>(entityName);
        }
        public IQueryOver<T, T> QueryOver<T>(System.Linq.Expressions.Expression<Func<T>> alias) where T : class
        {
            EnsureTransaction();
            return Session.QueryOver<T>(alias);
        }
        public IQueryOver<T, T> QueryOver<T>(string entityName, System.Linq.Expressions.Expression<Func<T>> alias) where T : class
        {
            EnsureTransaction();
            return Session.QueryOver<T>(entityName, alias);
        }
        public ICriteria CreateCriteria<T>() where T : class
        {
            EnsureTransaction();
            return Session.CreateCriteria<T>();
        }
        public ICriteria CreateCriteria<T>(string alias) where T : class
        {
            EnsureTransaction();
            return Session.CreateCriteria<T>(alias);
        }

        /// <summary>
        /// Session.Save assigns the identifier, but the INSERT itself may wait until a flush or the
        /// commit in SaveChanges.
        /// </summary>
        public void Insert<T>(T item)
        {
            EnsureTransaction();
            Session.Save(item);
        }
        public void Delete<T>(T item)
        {
            EnsureTransaction();
            Session.Delete(item);
        }
        /// <summary>
        /// Evict and Contains act only on the session's first-level cache and do not call
        /// EnsureTransaction.
        /// </summary>
        public void Evict<T>(T item)
        {
            Session.Evict(item);
        }
        /// <summary>
        /// Acts on the session factory's second-level cache, which every session from that factory
        /// shares. A null id evicts all cached instances of T, and otherwise only that one.
        /// </summary>
        public void CacheEvictEntity<T>(object id = null)
        {
            var entityName = SessionFactory.GetClassMetadata(typeof(T)).EntityName;
            if (id == null)
            {
                SessionFactory.EvictEntity(entityName);
            }
            else
            {
                SessionFactory.EvictEntity(entityName, id);
            }
        }

        public void CacheEvictCollection<T>(string collectionName, object id = null)
        {
            var metadata = SessionFactory.GetAllCollectionMetadata();
            // Collection roles are keyed by the entity's full type name plus the property name, so
            // for a type Foo.Order and collectionName "Lines" the key is "Foo.Order.Lines". An
            // unknown role throws KeyNotFoundException before anything is evicted.
            var key = typeof(T).FullName + "." + collectionName;
            if (!metadata.ContainsKey(key))
                throw new KeyNotFoundException("Collection '" + collectionName + "' not found");
            if (id == null)
            {
                SessionFactory.EvictCollection(key);
            }
            else
            {
                SessionFactory.EvictCollection(key, id);
            }
        }
        /// <summary>
        /// A null region evicts the default query cache region, and otherwise only the named
        /// region, matching the cacheRegion that Query accepts.
        /// </summary>
        public void CacheEvictQueries(string cacheRegion = null)
        {
            if (cacheRegion == null)
            {
                SessionFactory.EvictQueries();
            }
            else
            {
                SessionFactory.EvictQueries(cacheRegion);
            }
        }
        /// <summary>
        /// Same effect as CacheEvictEntity, but addressed by the CLR type instead of the mapped
        /// entity name.
        /// </summary>
        public void CacheEvict<T>(object id = null)
        {
            if (id == null)
            {
                SessionFactory.Evict(typeof(T));
            }
            else
            {
                SessionFactory.Evict(typeof(T), id);
            }
        }

        /// <summary>
        /// Session.Update reattaches a detached entity so that its state is written on the next
        /// flush. NHibernate rejects this when another instance with the same id is already in the
        /// session, which is the case Merge handles.
        /// </summary>
        public void Attach<T>(T item)
        {
            EnsureTransaction();
            Session.Update(item);
        }
        public T Merge<T>(T item) where T : class
        {
            EnsureTransaction();
            return Session.Merge(item);
        }
        public void Refresh<T>(T item)
        {
            EnsureTransaction();
            Session.Refresh(item);
        }
        public T Refresh<T>(Guid id)
        {
            EnsureTransaction();
            // Load may return an uninitialised proxy; Refresh then rereads its state from the
            // database instead of keeping values already held in the session.
            var item = Session.Load<T>(id);
            Session.Refresh(item);
            return item;
        }

        /// <summary>
        /// Only the session is cleared; the transaction stays open, and changes not yet flushed are
        /// discarded with the detached entities.
        /// </summary>
        public void Reset()
        {
            Session.Clear();
        }

        /// <summary>
        /// Drops the transaction without committing it and releases the connection. Reconnect or
        /// ReconnectWaitingForDatabase must run before further data access, and either one begins a
        /// new transaction.
        /// </summary>
        public void Disconnect()
        {
            if (Transaction != null)
            {
                Transaction.Dispose();
                Transaction = null;
            }
            if (Session.IsConnected)
            {
                Session.Disconnect();
            }
        }

        public void Reconnect()
        {
            // Reconnects only when needed; EnsureTransaction then starts the transaction that
            // Disconnect dropped.
            if (!Session.IsConnected)
            {
                Session.Reconnect();
            }
            EnsureTransaction();
        }

        /// <summary>
        /// Loops until a reconnect plus EnsureTransaction succeeds or the callback asks to stop.
        /// Only DatabaseUnavailableException is caught, so any other failure from Reconnect or
        /// EnsureTransaction leaves the loop and propagates.
        /// </summary>
        public void ReconnectWaitingForDatabase(int retryIntervalMs, Func<bool> shouldStopWaiting)
        {
            var loggedWaiting = false;
            while (true)
            {
                try
                {
                    if (!Session.IsConnected)
                    {
                        Session.Reconnect();
                    }
                    EnsureTransaction();
                    // loggedWaiting is set only after a failed attempt, so the resume message
                    // appears only when at least one wait was logged.
                    if (loggedWaiting)
                    {
                        _log.Debug("NHibernate", "Database connection re-established; resuming.");
                    }
                    break;
                }
                catch (DatabaseUnavailableException)
                {
                    // A null callback waits until the database returns. The callback is consulted
                    // only after a failed attempt, never before the first one.
                    if (shouldStopWaiting != null && shouldStopWaiting())
                    {
                        _log.Debug("NHibernate", "Stopped waiting for the database to become available before reconnecting.");
                        break;
                    }
                    loggedWaiting = true;
                    _log.Debug("NHibernate", "Database is unavailable; waiting {0}ms before retrying the reconnect.", retryIntervalMs);
                    try
                    {
                        // Disconnecting before the sleep makes the next pass see IsConnected as
                        // false and call Reconnect again.
                        Session.Disconnect();
                    }
                    catch
                    {
                        // Ignore disconnect exceptions while retrying.
                    }
                    System.Threading.Thread.Sleep(retryIntervalMs);
                }
            }
        }

        public bool Contains<T>(T item)
        {
            return Session.Contains(item);
        }

        /// <summary>
        /// Uncommitted work is rolled back, and rollback errors are swallowed so that the session
        /// is still closed and disposed. Afterwards Session is null, which IsDirty, IsDirtyEntity,
        /// MakeReadOnly and IsReadOnly check for.
        /// </summary>
        public void Dispose()
        {
            if (Transaction != null)
            {
                try
                {
                    Transaction.Rollback();
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    Transaction.Dispose();
                    Transaction = null;
                }
            }
            if (Session != null)
            {
                if (Session.IsOpen)
                {
                    // Closing only an open session avoids closing it twice when it was already
                    // closed elsewhere; Dispose follows in either case.
                    Session.Close();
                }
                Session.Dispose();
                Session = null;
            }
        }

        private string GetListOfDirtyEntities()
        {
            var dirtyEntities = new List<string>();
            try
            {
                var entityImplementor = Session.GetSessionImplementation();
                var entityEntries = entityImplementor.PersistenceContext.EntityEntries.Values;
                foreach (EntityEntry entityEntry in entityEntries)
                {
                    var previousState = entityEntry.LoadedState;
                    var entity = entityImplementor.PersistenceContext.GetEntity(entityEntry.EntityKey);
                    var currentState = entityEntry.Persister.GetPropertyValues(entity);
                    var dirtyIndexes = entityEntry.Persister.FindDirty(currentState, previousState, entity, entityImplementor);
                    if (dirtyIndexes != null)
                    {
                        var dirty = entityEntry.EntityKey.EntityName;
                        foreach (var i in dirtyIndexes)
                        {
                            dirty += $" - {currentState[i]}";
                        }
                        dirtyEntities.Add(dirty);
                    }
                }
            }
            catch (Exception e)
            {
                dirtyEntities.Add("An error occurred while getting dirty entities: " + e.Message);
            }
            return string.Join(", ", dirtyEntities);
        }

        public bool IsConnected()
        {
            return Session.IsConnected;
        }

        /// <summary>
        /// The persistence context returns the real instance behind an NHibernate proxy, or the
        /// argument itself when it is not a proxy; the as cast gives null if that instance is not a
        /// T.
        /// </summary>
        public T Unproxy<T>(T entity) where T : class, IEntity
        {
            var session = Session.GetSessionImplementation();
            var cxt = session.PersistenceContext;
            return cxt.Unproxy(entity) as T;
        }

        /// <summary>
        /// Unproxies first, because persistence-context entries are held for the real instance. The
        /// persister then compares LoadedState, the values captured at load, with the current
        /// property values. FindDirty's null result becomes an empty list, and each dirty index
        /// pairs the property name with its loaded and current value.
        /// </summary>
        public IEnumerable<EntityPropertyState> GetDirtyProperties(IEntity entity)
        {
            entity = Unproxy(entity);
            var session = Session.GetSessionImplementation();
            var entry = session.PersistenceContext.GetEntry(entity);
            var classPersister = session.Factory.GetEntityPersister(entry.EntityName);
            var oldState = entry.LoadedState;
            var currentState = classPersister.GetPropertyValues(entity);
            var dirtyIndexes = classPersister.FindDirty(currentState, oldState, entity, session);
            var properties = new List<EntityPropertyState>();
            if (dirtyIndexes != null)
            {
                foreach (var index in dirtyIndexes)
                {
                    properties.Add(new EntityPropertyState(classPersister.PropertyNames[index], oldState[index], currentState[index]));
                }
            }
            return properties;
        }

        public bool IsDirty() => Session != null && Session.IsDirty();
        /// <summary>
        /// Delegates to the IsDirtyEntity extension in SessionExtensions, which checks one entity
        /// rather than the whole session.
        /// </summary>
        public bool IsDirtyEntity(object entity) => Session != null && Session.IsDirtyEntity(entity);
        /// <summary>
        /// FlushMode.Never stops NHibernate from flushing automatically, so entity changes reach
        /// the database only through an explicit flush; IsReadOnly reads back this same flag.
        /// </summary>
        public void MakeReadOnly()
        {
            if (Session != null)
            {
                Session.FlushMode = FlushMode.Never;
            }
        }
        public bool IsReadOnly() => Session != null && Session.FlushMode == FlushMode.Never;
    }
}

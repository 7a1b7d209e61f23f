using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.EntityInterfaces;

namespace Continua.Shared.Data
{
    /// <summary>
    /// A data repository, represents a particular database in a particular state (a transaction).
    /// </summary>
    public interface IDatabase : IDisposable
    {
        /// <summary>
        /// Load may return an uninitialised proxy without querying the database. Get returns null
        /// for a missing id.
        /// </summary>
        T Load<T>(object id);
        /// <summary>
        /// Results are cached unless cacheable is false. A timeout of 0 keeps the default, and
        /// readOnly loads entities whose changes are not written.
        /// </summary>
        IQueryable<T> Query<T>(bool cacheable = true, string cacheRegion = null, int commandTimeoutInSeconds = 0, bool readOnly = false);
        T Get<T>(object id);
        /// <summary>
        /// Inserts an entity into the database. The passed in entity is updated
        /// with any changes made by the database (eg. the primary key).
        /// </summary>
        /// <remarks>
        /// The transaction is not committed. You must call <see cref="SaveChanges"/>
        /// to commit the transaction.
        /// </remarks>
        void Insert<T>(T item);
        /// <summary>
        /// Deletes an entity from the database.
        /// </summary>
        /// <remarks>
        /// The transaction is not committed. You must call <see cref="SaveChanges"/>
        /// to commit the transaction.
        /// </remarks>
        void Delete<T>(T item);
        /// <summary>
        /// Evict detaches the item from the session only. It needs no transaction and leaves the
        /// second-level cache untouched.
        /// </summary>
        void Evict<T>(T item);
        /// <summary>
        /// Updates the entity in the database with the entity's changed properties.
        /// </summary>
        /// <remarks>
        /// The transaction is not committed. You must call <see cref="SaveChanges"/>
        /// to commit the transaction.
        /// </remarks>
        void Attach<T>(T item);
        /// <summary>
        /// Reloads the item from the database, overwriting unsaved in-memory changes.
        /// </summary>
        void Refresh<T>(T item);
        /// <summary>
        /// Refreshes an entity, useful if the entity was updated by a third party.
        /// </summary>
        /// <typeparam name="T">Type the entity is an instance of.</typeparam>
        /// <param name="id">An ID identifying the entity to refresh.</param>
        /// <returns>The refreshed entity.</returns>
        T Refresh<T>(Guid id);
        /// <summary>
        /// Merges the passed entity into the current session context. Does not
        /// modify the passed entity, but returns a copy of the entity or the
        /// current copy within the session if loaded already. This is useful if you
        /// load an object from one session then want to use it in another session.
        /// </summary>
        /// <remarks>If you previously detached an object from the session,
        /// you should try to avoid doing any further operations on the detached object
        /// because all references to any child objects will be lost. Instead, use this method
        /// on the parent object to merge it back with the session. Then use the merged object
        /// to perform any further operations.</remarks>
        /// <returns>The merged item</returns>
        T Merge<T>(T item) where T : class;
        /// <summary>
        /// Determines whether this instance contains the element within its cache.
        /// Specifically, this checks if the entity is within the NHibernate session.
        /// </summary>
        /// <param name="item">The item.</param>
        bool Contains<T>(T item);
        /// <summary>
        /// Commits the transaction to the database.
        /// </summary>
        void SaveChanges();
        /// <summary>
        /// Rolls back the transaction and creates a new transaction.
        /// </summary>
        /// <param name="ignoreMissingTransaction">If this method is called when there is no transaction,
        /// the method will throw an exception unless this parameter is set to true.</param>
        void RollbackTransaction(bool ignoreMissingTransaction = false);
        /// <summary>
        /// Determines whether the Database has a transaction.
        /// </summary>
        bool HasTransaction();
        /// <summary>
        /// Clears all the entities from the NHibernate session.
        /// </summary>
        void Reset();
        /// <summary>
        /// Releases the IDb Connection from the IDatabase. To reestablish IDb setup a call to Reconnect member.
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Re-establishes the ADO.Net connection.
        /// </summary>
        void Reconnect();
        /// <summary>
        /// Attempts to restore the connection while waiting for the database to become available again.
        /// </summary>
        /// <param name="retryIntervalMs">The delay between reconnect attempts when the database is unavailable.</param>
        /// <param name="shouldStopWaiting">Optional callback that indicates whether the reconnect attempt should stop waiting.</param>
        void ReconnectWaitingForDatabase(int retryIntervalMs, Func<bool> shouldStopWaiting);
        /// <summary>
        /// This method to check if the connection to the database is establish or not.
        /// The return value of this method counts for the IDb connection on DbSession.
        /// </summary>
        bool IsConnected();
        /// <summary>
        /// These return false once the database is disposed, instead of throwing.
        /// </summary>
        bool IsDirty();
        bool IsDirtyEntity(object entity);
        /// <summary>
        /// Read-only means flushing is off, so pending changes are not written by SaveChanges.
        /// MakeReadOnly cannot be undone through this interface.
        /// </summary>
        bool IsReadOnly();
        void MakeReadOnly();
        /// <summary>
        /// unproxy the given entity.
        /// </summary>
        T Unproxy<T>(T entity) where T : class, IEntity;
        /// <summary>
        /// Get those properties of a given entity, that where changed since the last reload.
        /// </summary>
        IEnumerable<EntityPropertyState> GetDirtyProperties(IEntity entity);
        /// <summary>
        /// Fixed when the instance is created, taken from the factory's detected database type.
        /// </summary>
        DatabaseType DatabaseType { get; }
    }
}

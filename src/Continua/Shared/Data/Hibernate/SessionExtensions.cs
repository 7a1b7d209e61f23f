/*
 * Dirty-checks an entity tracked by an NHibernate session. Each method resolves the entity's
 * persister and persistence-context entry, looking the entry up through the unproxied instance
 * when a proxy has none. The persister then compares the state captured at load with the current
 * property values. IsDirtyEntity reports any change, IsDirtyProperty a change to one named
 * property, and GetOriginalEntityProperty the loaded value of a changed property or the current
 * value of an unchanged one.
 */
using NHibernate;
using NHibernate.Engine;
using NHibernate.Persister.Entity;
using NHibernate.Proxy;
using System;

namespace Continua.Shared.Data.Hibernate
{
    // Continua.ISession would hide the NHibernate type here.
    using ISession = NHibernate.ISession;

    public static class SessionExtensions
    {
        public static bool IsDirtyEntity(this ISession session, object entity)
        {
            // GuessClass yields the entity class behind a proxy rather than the generated proxy
            // type, so the persister lookup by name also works for proxies.
            string className = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImplementation = session.GetSessionImplementation();
            var persistenceContext = sessionImplementation.PersistenceContext;
            IEntityPersister persister = sessionImplementation.Factory.GetEntityPersister(className);
            EntityEntry entry = sessionImplementation.PersistenceContext.GetEntry(entity);
            if (entry == null && entity is INHibernateProxy)
            {
                // memo is not yet unproxied  => search the entry through the real entity
                var nhibernateProxy = entity as INHibernateProxy;
                var instance = persistenceContext.Unproxy(nhibernateProxy);
                entry = persistenceContext.GetEntry(instance);
            }

            object[] oldState = entry.LoadedState;
            object[] currentState = persister.GetPropertyValues(entity);
            // FindDirty returns null when no property differs, and otherwise the indexes of the
            // changed properties.
            var dirtyIndexes = persister.FindDirty(currentState, oldState, entity, sessionImplementation);
            return dirtyIndexes != null;
        }

        public static bool IsDirtyProperty(this ISession session, object entity, string propertyName)
        {
            string className = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImplementation = session.GetSessionImplementation();
            var persistenceContext = sessionImplementation.PersistenceContext;
            IEntityPersister persister = sessionImplementation.Factory.GetEntityPersister(className);
            EntityEntry entry = sessionImplementation.PersistenceContext.GetEntry(entity);
            if (entry == null && entity is INHibernateProxy)
            {
                // memo is not yet unproxied  => search the entry through the real entity
                var nhibernateProxy = entity as INHibernateProxy;
                var instance = persistenceContext.Unproxy(nhibernateProxy);
                entry = persistenceContext.GetEntry(instance);
            }

            object[] oldState = entry.LoadedState;
            object[] currentState = persister.GetPropertyValues(entity);
            var dirtyIndexes = persister.FindDirty(currentState, oldState, entity, sessionImplementation);
            // Indexes follow persister.PropertyNames, the same order as both state arrays; the
            // identifier is not in that list.
            var propertyIndex = Array.IndexOf(persister.PropertyNames, propertyName);
            if (dirtyIndexes == null)
                return false;
            return Array.IndexOf(dirtyIndexes, propertyIndex) != -1;
        }

        public static object GetOriginalEntityProperty(this ISession session, object entity, string propertyName)
        {
            string className = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImplementation = session.GetSessionImplementation();
            var persistenceContext = sessionImplementation.PersistenceContext;
            IEntityPersister persister = sessionImplementation.Factory.GetEntityPersister(className);
            EntityEntry entry = sessionImplementation.PersistenceContext.GetEntry(entity);
            if (entry == null && entity is INHibernateProxy)
            {
                // memo is not yet unproxied  => search the entry through the real entity
                var nhibernateProxy = entity as INHibernateProxy;
                var instance = persistenceContext.Unproxy(nhibernateProxy);
                entry = persistenceContext.GetEntry(instance);
            }

            object[] oldState = entry.LoadedState;
            object[] currentState = persister.GetPropertyValues(entity);
            var dirtyIndexes = persister.FindDirty(currentState, oldState, entity, sessionImplementation);
            var propertyIndex = Array.IndexOf(persister.PropertyNames, propertyName);

            // If Name was "A" when loaded and is now "B", this returns "A"; if Name is unchanged
            // it returns the current value, which equals the loaded one.
            return dirtyIndexes != null && Array.IndexOf(dirtyIndexes, propertyIndex) != -1 ? oldState[propertyIndex] : currentState[propertyIndex];
        }

    }
}

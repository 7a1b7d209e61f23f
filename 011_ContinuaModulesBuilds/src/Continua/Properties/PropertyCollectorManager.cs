using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Properties
{
    /// <summary>
    /// The property collectors on core_propertycollector.
    /// </summary>
    internal class PropertyCollectorManager : IPropertyCollectorManager
    {
        private readonly ISession _session;

        public PropertyCollectorManager(ISession session)
        {
            _session = session;
        }

        /// <summary>
        /// Without the server's collectors, only those that run on agents.
        /// </summary>
        public IList<PropertyCollector> GetPropertyCollectors(bool includeServerCollectors)
        {
            var collectors = _session.Database.Query<PropertyCollector>(false);
            if (!includeServerCollectors)
                collectors = collectors.Where(c => c.RunOn == PropertyCollectorRunOn.Agent);
            return collectors.OrderBy(c => c.Namespace).ToList();
        }

        public IPageableEnumeration<PropertyCollector> GetPropertyCollectors(Paging paging)
        {
            var collectors = _session.Database.Query<PropertyCollector>(false);
            if (!string.IsNullOrWhiteSpace(paging.Filter))
            {
                var filter = paging.Filter.ToLower();
                collectors = collectors.Where(c => c.Namespace.ToLower().Contains(filter));
            }
            collectors = string.IsNullOrWhiteSpace(paging.Sort) ? collectors.OrderBy(c => c.Namespace) : collectors.OrderBy(paging.Sort);
            return collectors.ToList().Paged(paging);
        }

        public PropertyCollector GetPropertyCollectorById(Guid id)
        {
            return _session.Database.Get<PropertyCollector>(id) ?? throw new ResourceNotFoundException("property collector", "id", id);
        }

        public PropertyCollector SavePropertyCollector(Guid id, string @namespace, PropertyCollectorRunOn runOn, PropertyCollectorPlugIn plugIn)
        {
            if (string.IsNullOrWhiteSpace(@namespace))
                throw new ValidationException("A property collector needs a namespace.");
            if (plugIn == null)
                throw new ValidationException("A property collector needs a plug-in.");

            PropertyCollector collector;
            if (id == Guid.Empty)
            {
                collector = new PropertyCollector(Guid.Empty, @namespace, plugIn.Description, plugIn, runOn) { UserCreated = true };
                _session.Database.Insert(collector);
            }
            else
            {
                collector = GetPropertyCollectorById(id);
                collector.Namespace = @namespace;
                collector.RunOn = runOn;
                collector.PlugIn = plugIn;
            }
            _session.Database.SaveChanges();
            return collector;
        }

        public PropertyCollector DeletePropertyCollector(Guid id)
        {
            var collector = GetPropertyCollectorById(id);
            _session.Database.Delete(collector);
            _session.Database.SaveChanges();
            return collector;
        }

        public PropertyCollector RevertPropertyCollector(Guid id)
        {
            var collector = GetPropertyCollectorById(id);
            if (collector.DefaultPlugIn == null)
                throw new ValidationException($"The property collector '{collector.Namespace}' has no default to revert to.");
            collector.PlugIn = collector.DefaultPlugIn;
            _session.Database.SaveChanges();
            return collector;
        }
    }
}

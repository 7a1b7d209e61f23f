using System;
using System.Collections.Generic;
using Continua.Shared;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Properties
{
    /// <summary>
    /// Finds and stores the property collectors.
    /// </summary>
    public interface IPropertyCollectorManager
    {
        IList<PropertyCollector> GetPropertyCollectors(bool includeServerCollectors);

        /// <summary>
        /// A page of the collectors, filtered on the namespace and sorted by Paging.Sort or the
        /// namespace.
        /// </summary>
        IPageableEnumeration<PropertyCollector> GetPropertyCollectors(Paging paging);

        PropertyCollector GetPropertyCollectorById(Guid id);

        /// <summary>
        /// Changes the collector with the id, or makes a new one (a user's) for an empty id.
        /// </summary>
        PropertyCollector SavePropertyCollector(Guid id, string @namespace, PropertyCollectorRunOn runOn, PropertyCollectorPlugIn plugIn);

        PropertyCollector DeletePropertyCollector(Guid id);

        /// <summary>
        /// Sets the collector's plug-in back to the one the server stored.
        /// </summary>
        PropertyCollector RevertPropertyCollector(Guid id);

        /// <summary>
        /// Stores the fixed and default collectors that are missing, as the server's.
        /// </summary>
        void CreateDefaults();
    }
}

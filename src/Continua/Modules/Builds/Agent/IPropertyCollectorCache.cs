using System;
using System.Collections.Generic;
using System.Linq;

using Continua.Plugins.DTO;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Defines a cache containing a list of the current property collector plugins.
    /// </summary>
    public interface IPropertyCollectorCache
    {
        /// <summary>
        /// Gets a plugin from the cache associated with a certain property collector ID if one exists.
        /// </summary>
        /// <param name="collectorId">The ID of the collector from whose plugin we are looking for in the cache.</param>
        /// <param name="plugInInstance">If a plugin in the cache is associated with the specified collector ID, this is the cached plugin instance.</param>
        /// <returns>True if a plugin associated with the specified collector ID is found in the cache, and as such <paramref name="plugInInstance"/> contains a property collector plugin instance which can be used. False if no plugin associated with the specified collector ID is stored in the cache.</returns>
        bool TryGetPlugIn(Guid collectorId, out PropertyCollectorPlugIn plugInInstance);

        /// <summary>
        /// Clears the plugin cache and adds the specified property collectors along with a collector list hash.
        /// </summary>
        /// <param name="propertyListUpdateId">ID of the property list update.</param>
        /// <param name="collectors">List of collector complete property collector DTOs.</param>
        /// <param name="collectorsHash">Hash string associated to the new set of collectors by the server.</param>
        /// <param name="totalCollectors">The total number of collectors the server has indicated is expected to be created as part of this collector set.</param>
        void AddCollector(Guid propertyListUpdateId, List<PropertyCollectorDTO> collectors, string collectorsHash, int totalCollectors);

        /// <summary>
        /// Checks if any of the supplied property collectors are not included in the cache, and removes any cached plugins which are no longer referenced.
        /// </summary>
        /// <param name="collectors">List of collector complete property collector DTOs.</param>
        void InvalidateChangedPlugIns(List<PropertyCollectorDTO> collectors);

        /// <summary>
        /// Adds a loaded plugin instance to the plugin cache.
        /// </summary>
        /// <param name="collectorId">The ID of the collector for which this plugin is used.</param>
        /// <param name="plugInInstance">The plugin instance.</param>
        /// <param name="plugInDTO">The PlugIn complete DTO specifying the content of the plugin.</param>
        void AddPlugIn(Guid collectorId, PropertyCollectorPlugIn plugInInstance, PlugInDTO plugInDTO);

        /// <summary>
        /// Stores the string hash to identify changes in the collector's in cache.
        /// </summary>
        string CollectorsHash { get; }

        /// <summary>
        /// Stores property collector DTOs.
        /// </summary>
        List<PropertyCollectorDTO> Collectors { get; }

        /// <summary>
        /// Stores the total number of collectors which are expected for the in cache property update.
        /// </summary>
        int TotalCollectors { get; }
    }
}

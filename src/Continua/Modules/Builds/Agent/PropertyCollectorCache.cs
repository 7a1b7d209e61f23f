/*
 * Caches property collector DTOs that arrive in chunks, along with plug-in instances keyed by
 * collector instance id. AddCollector starts a fresh set whenever the update id changes and
 * appends chunks that carry the current id. Collectors and CollectorsHash stay null until the
 * received count matches the announced total. Each plug-in instance is stored with a hash of its
 * DTO properties, and InvalidateChangedPlugIns drops instances whose collector is gone or whose
 * hash differs.
 */
using Continua.Plugins.DTO;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable IDE0090

namespace Continua.Modules.Builds.Agent
{
    public class PropertyCollectorCache : IPropertyCollectorCache
    {
        private List<PropertyCollectorDTO> _collectors;
        private string _collectorsHash;
        private int _totalCollectors;
        private Guid? _previousUpdateId;
        private readonly object _collectorsLock = new object();

        public string CollectorsHash
        {
            get
            {
                lock (_collectorsLock)
                {
                    // Null until every chunk has arrived. For example, a total of 10 with 6
                    // collected so far returns null, so a hash is only exposed for a complete set.
                    if (_collectors is null || _collectors.Count != _totalCollectors) return null;

                    return _collectorsHash;
                }
            }
        }

        public List<PropertyCollectorDTO> Collectors
        {
            get
            {
                lock (_collectorsLock)
                {
                    if (_collectors is null || _collectors.Count != _totalCollectors) return null;

                    return _collectors;
                }
            }
        }

        public int TotalCollectors
        {
            get
            {
                lock(_collectorsLock)
                {
                    return _totalCollectors;
                }
            }
        }

        public void AddCollector(Guid currentUpdateId, List<PropertyCollectorDTO> collectors, string collectorsHash, int totalCollectors)
        { 
            lock (_collectorsLock)
            {
                // Appends only when the update id matches the previous one. A new id, or the first
                // call, replaces the list, hash and total outright.
                if (_collectors is not null && _previousUpdateId.HasValue && _previousUpdateId.Value == currentUpdateId)
                {
                    _collectors.AddRange(collectors);
                }
                else
                {
                    _totalCollectors = totalCollectors;
                    // The caller's list reference is kept, so later chunks are appended into that
                    // same list object.
                    _collectors = collectors;
                    _collectorsHash = collectorsHash;
                    _previousUpdateId = currentUpdateId;
                }
            }
        }

        public void InvalidateChangedPlugIns(List<PropertyCollectorDTO> collectors)
        {
            var hashesByCollectorId = new Dictionary<Guid, string>();
            foreach (var collector in collectors)
            {
                hashesByCollectorId[collector.Id] = GetPlugInHash(collector.PlugIn);
            }

            // Keys are snapshotted with ToList so entries can be removed while looping. An id is
            // dropped when the new list lacks it, when no hash is cached for it, or when the
            // hashes differ.
            foreach (var instanceId in _plugIns.Keys.ToList())
            {
                if (!hashesByCollectorId.TryGetValue(instanceId, out var newHash) ||
                    !_plugInHashes.TryGetValue(instanceId, out var cachedHash) ||
                    newHash != cachedHash)
                {
                    _plugIns.TryRemove(instanceId, out _);
                    _plugInHashes.TryRemove(instanceId, out _);
                }
            }
        }

        private static string GetPlugInHash(PlugInDTO plugIn)
        {
            // A null DTO and null or empty properties all map to an empty string, so such plug-ins
            // compare equal.
            if (plugIn?.Properties is null || plugIn.Properties.Count == 0)
                return string.Empty;

            // Sorting by Name makes the hash independent of the order the properties arrive in.
            return plugIn.Properties.OrderBy(p => p.Name).GetSequenceHashCode();
        }

        private ConcurrentDictionary<Guid, PropertyCollectorPlugIn> _plugIns = new ConcurrentDictionary<Guid, PropertyCollectorPlugIn>();
        private ConcurrentDictionary<Guid, string> _plugInHashes = new ConcurrentDictionary<Guid, string>();

        public void AddPlugIn(Guid collectorInstanceId, PropertyCollectorPlugIn plugInInstance, PlugInDTO plugInDTO)
        {
            // Replaces any existing instance for the id. The hash is refreshed next, so
            // invalidation compares against the latest DTO.
            _plugIns.AddOrUpdate(collectorInstanceId, plugInInstance,(o, n) => plugInInstance);
            _plugInHashes[collectorInstanceId] = GetPlugInHash(plugInDTO);
        }

        public bool TryGetPlugIn(Guid collectorInstanceId, out PropertyCollectorPlugIn plugInInstance)
        {
            return _plugIns.TryGetValue(collectorInstanceId, out plugInInstance);
        }
    }
}

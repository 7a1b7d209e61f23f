/*
 * Keeps one agent descriptor per run-time key in a static thread-safe dictionary, so all instances
 * share the same entries; a null key maps to a single design-time slot.
 */
using System.Collections.Concurrent;

namespace Continua.Shared.Descriptors
{
    public class AgentDescriptorCache : IAgentDescriptorCache
    {
        private const string _designTimeLockId = "designTime";


        private static readonly ConcurrentDictionary<string, IDescriptor> _agentDescriptorDictionary = new ConcurrentDictionary<string, IDescriptor>();
        #region Overrides of IAgentDescriptorCache

        public void Store(IDescriptor agentDescriptor, string runTimeKey = null)
        {
            var key = runTimeKey ?? _designTimeLockId;

            // Replaces any entry already stored for the key, so the last Store wins.
            _agentDescriptorDictionary.AddOrUpdate(key, agentDescriptor, (_, __) => agentDescriptor);
        }
        public void Invalidate(string runTimeKey = null)
        {
            var key = runTimeKey ?? _designTimeLockId;
            _agentDescriptorDictionary.TryRemove(key, out var _);
        }
        public void InvalidateAll()
        {
            _agentDescriptorDictionary.Clear();
        }
        public IDescriptor Get(string runTimeKey = null)
        {
            var key = runTimeKey ?? _designTimeLockId;
            // Returns null when nothing is stored for the key, including after Invalidate or
            // InvalidateAll.
            return _agentDescriptorDictionary.TryGetValue(key, out var agentDescriptor) ? agentDescriptor : null;
        }

        #endregion

    }
}

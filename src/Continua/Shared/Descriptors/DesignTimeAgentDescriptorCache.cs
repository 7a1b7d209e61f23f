/*
 * Keeps one shared descriptor reference, guarded by a single lock: Store replaces it, Invalidate
 * clears it, and Get reads whichever is current.
 */
namespace Continua.Shared.Descriptors
{
    public class DesignTimeAgentDescriptorCache: IDesignTimeAgentDescriptorCache
    {
        private readonly object _lock = new object();
        private IDescriptor _agentDesignTimeDescriptor;
        
        public void Store(IDescriptor agentDesignTimeDescriptor)
        {
            lock (_lock)
            {
                _agentDesignTimeDescriptor = agentDesignTimeDescriptor;
            }
        }

        public void Invalidate()
        {
            lock (_lock)
            {
                // After this, Get returns null until the next Store, as it does before any Store.
                _agentDesignTimeDescriptor = null;
            }
        }

        public IDescriptor Get()
        {
            lock (_lock)
            {
                return _agentDesignTimeDescriptor;
            }
        }
    }
}

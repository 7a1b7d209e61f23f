/*
 * Keeps idle resources in first-in-first-out queues, one per key, where each resource's key is
 * computed from the resource itself by the supplied key function when it is returned.
 * GetNextOrCreate dequeues a pooled resource or falls back to a caller-supplied factory. Return
 * pools a resource up to a per-key cap and disposes the overflow. Purge disposes items left idle
 * longer than the lifespan, and Dispose empties every queue. All of this state lives in one
 * dictionary, with no locking around it.
 */
using System;
using System.Collections.Generic;

namespace Continua.Shared.Utils
{
    public sealed class KeyedResourcePool<TKey, TResource> : IDisposable
        where TResource : class
    {
        /// <summary>
        /// Pairs a pooled resource with the local time it was last touched, which Expired compares
        /// against the lifespan.
        /// </summary>
        private class PooledItem
        {
            public PooledItem(TResource resource)
            {
                Resource = resource;
                Active = DateTime.Now;
            }

            public DateTime Active { get; private set; }
            public TResource Resource { get; private set; }
            public void Mark()
            {
                Active = DateTime.Now;
            }

            public bool Expired(TimeSpan lifespan)
            {
                return DateTime.Now - Active > lifespan;
            }
        }

        /// <summary>
        /// Per-key cap checked by Return: with the default of 5, a sixth resource returned under
        /// the same key is disposed instead of queued.
        /// </summary>
        private readonly int MAX_ITEMS;
        /// <summary>
        /// Idle age past which Purge disposes an item; the shorter constructor sets it to 10
        /// minutes.
        /// </summary>
        private readonly TimeSpan LIFESPAN;

        private Dictionary<TKey, Queue<PooledItem>> _pools;
        private Func<TResource, TKey> _keyFunc;

        public KeyedResourcePool(Func<TResource, TKey> keyFunc, int maxItems, TimeSpan lifespan)
        {
            MAX_ITEMS = maxItems;
            LIFESPAN = lifespan;
            _keyFunc = keyFunc;
            _pools = new Dictionary<TKey, Queue<PooledItem>>();
        }

        public KeyedResourcePool(Func<TResource, TKey> keyFunc, int maxItems = 5) : this(keyFunc, maxItems, TimeSpan.FromMinutes(10)) { }

        public TResource GetNextOrCreate(TKey key, Func<TResource> createFunc)
        {
            // A missing key and an empty queue are handled the same way: the factory's result, or
            // null when no factory is given, goes straight to the caller and is not tracked by the
            // pool.
            if (!_pools.ContainsKey(key) || _pools[key].Count == 0)
            {
                if (createFunc != null)
                {
                    return createFunc();
                }

                return null;
            }

            PooledItem item = _pools[key].Dequeue();
            item.Mark();
            return item.Resource;
        }

        public void Return(TResource resource)
        {
            // The queue is chosen by the key function, not by the key the resource was requested
            // with.
            var key = _keyFunc(resource);
            Queue<PooledItem> pool;
            if (!_pools.ContainsKey(key))
            {
                pool = _pools[key] = new Queue<PooledItem>();
            }
            else
            {
                pool = _pools[key];
            }

            if (pool.Count < MAX_ITEMS)
            {
                pool.Enqueue(new PooledItem(resource));
            }
            else
            {
                (resource as IDisposable)?.Dispose();
            }
        }

        public void Purge()
        {
            foreach (var pool in _pools)
            {
                // Copies the queue into an array and empties it, then re-enqueues only unexpired
                // items in their original order; expired ones are disposed if they implement
                // IDisposable.
                var items = new PooledItem[pool.Value.Count];
                pool.Value.CopyTo(items, 0);
                pool.Value.Clear();

                foreach (var item in items)
                {
                    if (item.Expired(LIFESPAN))
                    {
                        (item.Resource as IDisposable)?.Dispose();
                    }
                    else
                    {
                        pool.Value.Enqueue(item);
                    }
                }
            }
        }

        /// <summary>
        /// Counts idle pooled items only; keys never returned report 0.
        /// </summary>
        public int GetCount(TKey key)
        {
            if (_pools.ContainsKey(key))
            {
                return _pools[key].Count;
            }

            return 0;
        }

        public void Dispose()
        {
            // Keys stay in the dictionary after their queues are drained.
            var queueCollection = _pools.Values;
            foreach (var queue in queueCollection)
            {
                while (queue.Count > 0)
                {
                    TResource item = queue.Dequeue().Resource;

                    (item as IDisposable)?.Dispose();
                }
            }
        }
    }
}

/*
 * Keeps idle resources in FIFO queues grouped by a key, so callers can reuse them instead of
 * building new ones. Return works out the key from the resource through the key function. It
 * queues the resource while that key's queue is below the cap and disposes it otherwise.
 * GetNextOrCreate takes the oldest queued resource for a key, or falls back to the factory. Purge
 * disposes items left idle past the lifespan, and Dispose empties every queue.
 */
using System;
using System.Collections.Generic;

namespace Continua.Shared.Utils
{
	public sealed class KeyedResourcePool<TKey, TResource> : IDisposable where TResource : class
	{
		private readonly int MAX_ITEMS;
		private readonly TimeSpan LIFESPAN;

		private readonly Dictionary<TKey, Queue<PooledItem>> _pools;
		private readonly Func<TResource, TKey> _keyFunc;

		public KeyedResourcePool(Func<TResource, TKey> keyFunc, int maxItems, TimeSpan lifespan)
		{
			MAX_ITEMS = maxItems;
			LIFESPAN = lifespan;
			_keyFunc = keyFunc;
			_pools = new Dictionary<TKey, Queue<PooledItem>>();
		}

		public KeyedResourcePool(Func<TResource, TKey> keyFunc, int maxItems = 5) : this(keyFunc, maxItems, TimeSpan.FromMinutes(10))
		{
		}

		public TResource GetNextOrCreate(TKey key, Func<TResource> createFunc)
		{
			// A key that was never seen and a key with an empty queue both fall through to the
			// factory; a null factory yields null rather than throwing.
			if (!_pools.ContainsKey(key) || (_pools[key].Count == 0))
			{
				return createFunc == null ? null : createFunc();
			}

			PooledItem pooledItem = _pools[key].Dequeue();

			pooledItem.Mark();

			return pooledItem.Resource;
		}

		public void Return(TResource resource)
		{
			TKey key = _keyFunc(resource);

			Queue<PooledItem> pool = _pools.ContainsKey(key) ? _pools[key] : (_pools[key] = new Queue<PooledItem>());

			// With the default cap of 5, a sixth resource returned under the same key while five
			// are queued is disposed if it is IDisposable, and dropped either way.
			if (pool.Count < MAX_ITEMS)
			{
				pool.Enqueue(new PooledItem(resource));
			}
			else
			{
				if (resource is IDisposable)
				{
					((IDisposable)resource).Dispose();
				}
			}
		}

		public void Purge()
		{
			foreach (KeyValuePair<TKey, Queue<PooledItem>> pair in _pools)
			{
				// The queue is copied out and cleared so that survivors can be put back in their
				// old order while iterating the dictionary, without adding or removing keys.
				PooledItem[] itemArray = new PooledItem[pair.Value.Count];
				pair.Value.CopyTo(itemArray, 0);
				pair.Value.Clear();

				foreach (PooledItem item in itemArray)
				{
					if (item.Expired(LIFESPAN))
					{
						if (item.Resource is IDisposable)
						{
							((IDisposable)item.Resource).Dispose();
						}
					}
					else
					{
						pair.Value.Enqueue(item);
					}
				}
			}
		}

		public int GetCount(TKey key)
		{
			return _pools.ContainsKey(key) ? _pools[key].Count : 0;
		}

		public void Dispose()
		{
			foreach (Queue<PooledItem> pool in _pools.Values)
			{
				while (pool.Count > 0)
				{
					PooledItem pooledItem = pool.Dequeue();
					if (pooledItem.Resource is IDisposable)
					{
						((IDisposable)pooledItem.Resource).Dispose();
					}
				}
			}
		}

		private class PooledItem
		{
			public PooledItem(TResource resource)
			{
				Resource = resource;
				Active = DateTime.Now;
			}

			private DateTime Active { get; set; }
			public TResource Resource { get; }

			public void Mark()
			{
				Active = DateTime.Now;
			}

			public bool Expired(TimeSpan lifespan)
			{
				// Idle time counts from when Return wrapped the resource; with the default ten
				// minutes, an item returned eleven minutes ago counts as expired.
				return DateTime.Now - Active > lifespan;
			}
		}
	}
}

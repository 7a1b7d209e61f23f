using System.Collections;
using System.Collections.Generic;

namespace Continua.Shared.Collections
{
    /// <summary>
    /// A list that many threads may add to and remove from at once. Enumeration walks a copy taken
    /// when it starts.
    /// </summary>
    public class ConcurrentList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly object _lock = new object();

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _items.Count;
                }
            }
        }

        public void Add(T item)
        {
            lock (_lock)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Adds the item unless the list already holds it; false when it was there.
        /// </summary>
        public bool TryAdd(T item)
        {
            lock (_lock)
            {
                if (_items.Contains(item))
                {
                    return false;
                }
                _items.Add(item);
                return true;
            }
        }

        public bool Remove(T item)
        {
            lock (_lock)
            {
                return _items.Remove(item);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_lock)
            {
                return ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

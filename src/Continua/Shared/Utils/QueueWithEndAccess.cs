/*
 * Wraps a FIFO queue and remembers the item most recently enqueued as Last. Last keeps that value
 * while items remain, and goes back to default once Dequeue removes the final item or Clear runs.
 */
using System.Collections.Generic;

namespace Continua.Shared.Utils
{
    public class QueueWithEndAccess<T>
    {
        private readonly Queue<T> _inner = new Queue<T>();

        public int Count => _inner.Count;

        public T Last { get; private set; }

        public void Enqueue(T item)
        {
            _inner.Enqueue(item);
            Last = item;
        }

        public T Dequeue()
        {
            var item = _inner.Dequeue();
            if (_inner.Count < 1)
                Last = default(T);
            return item;
        }

        public void Clear()
        {
            _inner.Clear();
            Last = default(T);
        }
    }
}

/*
 * Collects appended strings either without bound in a StringBuilder or, when a limit is given, in
 * a queue that keeps only the last limit pieces. The mode is fixed at construction. Count means
 * characters in the first mode but pieces in the second.
 */
using System.Collections.Generic;
using System.Text;
namespace Continua.Shared.Utils
{
    public class TailLimitedStringBuilder
    {
        private Queue<string> _queue;
        private StringBuilder _sb;
        private int _limit;
        private bool _useQueue;

        /// <summary>
        /// A limit below 0 selects unbounded mode. A limit of 0 keeps nothing, since each piece is
        /// dropped right after it is added. initialCapacity counts pieces in queue mode and
        /// characters otherwise.
        /// </summary>
        public TailLimitedStringBuilder(int limit = -1, int initialCapacity = -1)
        {
            _limit = limit;
            _useQueue = _limit >= 0;
            if (_useQueue)
            {
                _queue = initialCapacity < 0 ? new Queue<string>() : new Queue<string>(initialCapacity);
            } else
            {
                _sb = initialCapacity < 0 ? new StringBuilder() : new StringBuilder(initialCapacity);
            }
        }

        public void Append(string s)
        {
            if (_useQueue && _queue != null)
            {
                _queue.Enqueue(s);
                // The limit counts Append calls, not characters: with limit 2, appending "ab", "c"
                // and "de" leaves "c" and "de", so ToString returns "cde".
                while (_limit >= 0 && _queue.Count > _limit)
                {
                    _queue.Dequeue();
                }
            }
            else if(_sb != null)
            {
                _sb.Append(s);
            }
        }
        public void Clear()
        {
            if(_queue != null)
            {
                _queue.Clear();
            }
            if(_sb != null)
            {
                _sb.Clear();
            }
        }

        public bool IsEmpty
        {
            get
            {
                if(_useQueue && _queue != null)
                {
                    return _queue.Count == 0;
                }
                if(_sb != null)
                {
                    return _sb.Length == 0;
                }
                return true;
            }
        }

        public override string ToString()
        {
            if(_useQueue && _queue != null)
            {
                // A null piece appended in queue mode is joined as an empty string.
                return string.Join(string.Empty, _queue.ToArray());
            }
            if(_sb != null)
            {
                return _sb.ToString();
            }
            return string.Empty;
        }

        public int Count
        {
            get
            {
                if(_useQueue && _queue != null)
                {
                    return _queue.Count;
                }
                if(_sb != null)
                {
                    return _sb.Length;
                }
                return 0;
            }
        }
    }
}

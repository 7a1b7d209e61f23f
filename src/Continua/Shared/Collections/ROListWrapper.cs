using System.Collections;
using System.Collections.Generic;

namespace Continua.Shared.Collections
{
    /// <summary>
    /// A read-only view of a list as a list of one of its items' base types. It reads through to
    /// the wrapped list, so later changes to that list show.
    /// </summary>
    public class ROListWrapper<TInterface, TItem> : IReadOnlyList<TInterface> where TItem : TInterface
    {
        private readonly IList<TItem> _list;

        public ROListWrapper(IList<TItem> list)
        {
            _list = list;
        }

        public TInterface this[int index] => _list[index];

        public int Count => _list.Count;

        public IEnumerator<TInterface> GetEnumerator()
        {
            foreach (var item in _list)
            {
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

/*
 * Exposes a sequence as named members, with subclasses supplying each item's lookup name and
 * wrapper descriptor; lookups ignore case, and the value is the sequence itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Descriptors
{
    public abstract class CollectionDescriptor<T> : Descriptor
    {
        private readonly IEnumerable<T> _collection;

        public CollectionDescriptor(IEnumerable<T> collection)
        {
            _collection = collection;
        }

        protected abstract string GetLookup(T item);

        protected abstract IDescriptor WrapItem(T item);

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            // Scans in order and takes the first case-insensitive match, so duplicate names
            // resolve to the earliest item.
            var item = _collection.FirstOrDefault(x => GetLookup(x).Equals(name, System.StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                descriptor = WrapItem(item);
                return true;
            }

            descriptor = null;
            return false;
        }

        public override object GetValue()
        {
            return _collection;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            // ToArray evaluates the names once, giving a fixed snapshot of the current items.
            return _collection.Select(x => GetLookup(x)).ToArray();
        }
    }
}

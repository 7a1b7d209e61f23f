/*
 * A placeholder descriptor with no value, no members and no coercion: GetValue gives null, while
 * HasMembers and both Try methods report false with a null out value.
 */
using System;
using System.Collections.Generic;

namespace Continua.Shared.Descriptors
{
    public class CollectionDescriptor : ObjectDescriptor
    {
        public override IDescriptor Parent { get; set; }

        #region Overrides of DynamicDescriptor

        public override IEnumerable<string> GetMemberNames()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Overrides of ObjectDescriptor

        public override object GetValue()
        {
            return null;
        }

        public override bool HasMembers()
        {
            return false;
        }

        /// <summary>
        /// Every text fails coercion, leaving the out value null.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        #endregion
    }
}

/*
 * Wraps an optional integer as a descriptor with a single Id member. It compares only against
 * NumericDescriptor values, and coercion turns integer text into a NumericDescriptor.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;

namespace Continua.Shared.Descriptors
{
    public class IntegerValueDescriptor : ObjectDescriptor
    {
        private readonly int? _id;

        public IntegerValueDescriptor()
        {
        }

        public IntegerValueDescriptor(int? id)
        {
            _id = id;
        }

        public override object GetValue()
        {
            return _id;
        }

        /// <summary>
        /// Trims and parses with int.TryParse, returning a NumericDescriptor rather than this type.
        /// " 42 " gives 42, while "4.5" or an out-of-range number gives false.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                descriptor = null;
                return false;
            }

            if (int.TryParse(value.Trim(), out int result))
            {
                descriptor = new NumericDescriptor(result);
                return true;
            }

            descriptor = null;
            return false;
        }

        private bool TryGetValue(IDescriptor descriptor, out decimal value)
        {
            var intVal = descriptor as NumericDescriptor;
            if (intVal != null)
            {
                // Read as text, as NumericDescriptor reads its own value, so a null value or text
                // that does not parse as decimal returns false.
                return decimal.TryParse(intVal.GetValue()?.ToString(), out value);
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Comparisons hold only when this id is set and the other is a NumericDescriptor whose
        /// text parses as a decimal. The int is widened, so an id of 5 equals a value of 5.0.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            return _id.HasValue && TryGetValue(other, out decimal val) && _id == val;
        }

        public override bool GreaterThan(IDescriptor other)
        {
            return _id.HasValue && TryGetValue(other, out decimal val) && _id > val;
        }

        public override bool LessThan(IDescriptor other)
        {
            return _id.HasValue && TryGetValue(other, out decimal val) && _id < val;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // Id comes back as text, or empty text when no id is set.
            if (name.ToLower() == "id")
            {
                var textId = _id.HasValue ? _id.ToString() : string.Empty;
                descriptor = new TextDescriptor(textId);
                return true;
            }

            return false;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new List<string> { "Id" };
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override IDescriptor Parent { get; set; }
    }
}

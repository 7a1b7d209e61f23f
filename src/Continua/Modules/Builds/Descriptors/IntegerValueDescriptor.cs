/*
 * Wraps an optional integer as a descriptor that can be parsed from text, compared with numeric
 * descriptors and asked for one text member. Coercion produces a NumericDescriptor rather than
 * another instance of this class. Comparisons unwrap the other side through TryGetValue, so any
 * descriptor that is not a NumericDescriptor compares false.
 */
using Continua.Shared.Descriptors;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Descriptors
{
    public class IntegerValueDescriptor: Descriptor
    {
        /// <summary>
        /// A null id means there is no value: every comparison then returns false, and the Id
        /// member is empty text.
        /// </summary>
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

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            int id;
            // Surrounding whitespace is trimmed, so " 42 " coerces to 42. Text outside the int
            // range fails parsing and returns false.
            if (!string.IsNullOrEmpty(value) && int.TryParse(value.Trim(), out id))
            {
                descriptor = new NumericDescriptor(id);
                return true;
            }
            descriptor = null;
            return false;
        }

        private bool TryGetValue(IDescriptor descriptor, out int value)
        {
            NumericDescriptor d = descriptor as NumericDescriptor;
            if (d != null)
            {
                // The unboxing cast requires the numeric descriptor's GetValue to return a boxed
                // int.
                value = (int)d.GetValue();
                return true;
            }

            value = 0;
            return false;
        }


        public override bool EqualTo(IDescriptor other)
        {
            int id;
            // If either side lacks a usable integer, the result is false rather than an exception,
            // and GreaterThan and LessThan follow the same rule.
            if (_id.HasValue && TryGetValue(other, out id))
            {
                return _id == id;
            }
            return false;
        }

        public override bool GreaterThan(IDescriptor other)
        {
            int id;
            if (_id.HasValue && TryGetValue(other, out id))
            {
                return _id > id;
            }
            return false;
        }

        public override bool LessThan(IDescriptor other)
        {
            int id;
            if (_id.HasValue && TryGetValue(other, out id))
            {
                return _id < id;
            }
            return false;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // The lookup is case-insensitive, so "ID" and "id" both match the "Id" name reported
            // by GetMemberNames.
            switch (name.ToLower())
            {
                case "id":
                    // The id is exposed as text, so 7 becomes "7" and a missing id becomes an
                    // empty string.
                    string id = (_id.HasValue) ? _id.ToString() : string.Empty;
                    descriptor = new TextDescriptor(id);
                    return true;
                default:
                    return false;
            }
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Id"};
        }
    }
}

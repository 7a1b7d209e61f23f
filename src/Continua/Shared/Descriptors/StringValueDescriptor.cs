using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;

namespace Continua.Shared.Descriptors
{
    /// <summary>
    ///     A base descriptor for string values
    /// </summary>
    public class StringValueDescriptor : ObjectDescriptor
    {
        protected string _value;

        /// <summary>
        ///     Constructs a new string value descriptor
        /// </summary>
        public StringValueDescriptor()
        {
            _value = null;
        }

        /// <summary>
        ///     Constructs a new string value descriptor with given string value
        /// </summary>
        /// <param name="value">String value</param>
        public StringValueDescriptor(string value)
        {
            _value = value;
        }

        /// <summary>
        ///     Gets value assigned to this descriptor. If a value is not assigned to the descriptor, it's parent value is returned.
        /// </summary>
        public override object GetValue()
        {
            // An assigned empty string is returned as is; only a null value falls back to the
            // parent.
            if (_value != null) return _value;

            return Parent?.GetObject();
        }

        /// <summary>
        ///     Parent property to descriptor
        /// </summary>
        public override IDescriptor Parent { get; set; }

        protected string GetParentValueAsString(IDescriptor parent, string functionName)
        {
            // The parent must be a TextDescriptor; any other type is reported as a missing parent.
            if (!(parent is TextDescriptor parentValue))
                throw new QueryException($"Function {functionName} parent is missing");

            var value = parentValue.GetObject();
            if (value == null)
                throw new QueryException("Function " + functionName + " parent '" + parent.FullPath + "' has no value");

            return value.ToString();
        }

        /// <summary>
        ///     Gets a descriptor for a specified member name.
        /// </summary>
        /// <returns>Specified member name or null if it has no specified member.</returns>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        /// <summary>
        ///     Determines if the object has any members
        /// </summary>
        /// <returns>True if has members; otherwise false.</returns>
        public override bool HasMembers()
        {
            return false;
        }

        /// <summary>
        ///     Returns names of members on string descriptor
        /// </summary>
        /// <returns>Empty collection</returns>
        public override IEnumerable<string> GetMemberNames()
        {
            return new string[0];
        }

        /// <summary>
        ///     Coerces given value to descriptor
        /// </summary>
        /// <param name="value">Value to attempt to coerce</param>
        /// <param name="descriptor">Resulting coerced descriptor</param>
        /// <returns>True on success otherwise false</returns>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (value != null)
            {
                // Any non-null text, including an empty string, coerces successfully.
                descriptor = new StringValueDescriptor(value);
                return true;
            }

            descriptor = null;
            return false;
        }

        public override void EscapeValue(Func<string, string> escapeFunction)
        {
            // Only an explicitly assigned value is escaped. A value that comes from the parent is
            // left unchanged.
            if (escapeFunction != null && _value != null)
            {
                _value = escapeFunction.Invoke(_value);
            }
        }

        /// <summary>
        /// Succeeds for any StringValueDescriptor, even when its value is null or not a string. In
        /// that case the out value is null.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out string value)
        {
            if (descriptor is StringValueDescriptor str)
            {
                value = str.GetValue() as string;
                return true;
            }

            value = null;

            return false;
        }

        /// <summary>
        ///     Attempts to get the string value of current descriptor
        /// </summary>
        /// <param name="value">String value of descriptor</param>
        /// <returns>True on success; otherwise false</returns>
        protected bool TryGetValue(out string value)
        {
            // The value defaults to empty but is paired with a false result when there is nothing
            // to read.
            value = String.Empty;
            var myValue = GetValue();
            if (myValue == null)
                return false;
            value = myValue.ToString();
            return true;
        }

        /// <summary>
        ///     Determines if this descriptor is equal to another
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <returns>True if equal; otherwise false</returns>
        public override bool EqualTo(IDescriptor other)
        {
            // The default comparisons ignore case, unlike the ordinal case-sensitive default in
            // the collection's Where filter.
            return EqualTo(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if left hand operand is equal to right operand ignorning case
        /// </summary>
        /// <param name="other">Other descriptor to compare to</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns></returns>
        public bool EqualTo(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            // A null right value gives false, because string.Equals with a null argument returns
            // false.
            return TryGetValue(other, out var right) && left.Equals(right, stringComparison);
        }

        /// <summary>
        ///     Determines if left hand operand is greater than right operand ignorning case
        /// </summary>
        /// <returns></returns>
        public override bool GreaterThan(IDescriptor other)
        {
            return GreaterThan(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if left hand operand is greater than right operand
        /// </summary>
        /// <param name="other">Other descriptor to compare to</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns></returns>
        public bool GreaterThan(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            // If the right value is null, string.Compare places null before any string, so a
            // non-null left counts as greater.
            return TryGetValue(other, out var right) && string.Compare(left, right, stringComparison) > 0;
        }

        /// <summary>
        ///     Determines if left hand operand is less than right operand ignorning case
        /// </summary>
        /// <returns></returns>
        public override bool LessThan(IDescriptor other)
        {
            return LessThan(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if left hand operand is less than right operand
        /// </summary>
        /// <param name="other">Other descriptor to compare to</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns></returns>
        public bool LessThan(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            // If the right value is null, the comparison is positive, so this returns false.
            return TryGetValue(other, out var right) && string.Compare(left, right, stringComparison) < 0;
        }

        /// <summary>
        ///     Determines if this string descriptor is contained in a specified string descriptor ignorning case
        /// </summary>
        /// <param name="other">Other string descriptor to evaluate</param>
        /// <returns>True if exists in other string; otherwise false</returns>
        public override bool Contains(IDescriptor other)
        {
            return Contains(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if this string descriptor is contained in a specified string descriptor
        /// </summary>
        /// <param name="other">Other string descriptor to evaluate</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns>True if exists in other string; otherwise false</returns>
        public bool Contains(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            // Despite the summary, this tests whether the other value occurs inside this value. A
            // null right value gives false.
            return TryGetValue(other, out var right) && right != null && left.IndexOf(right, stringComparison) != -1;
        }

        /// <summary>
        ///     Determines if this string starts with a specified string ignorning case
        /// </summary>
        /// <param name="other">Other string to evaluate</param>
        /// <returns>True if string starts with; otherwise false</returns>
        public override bool StartsWith(IDescriptor other)
        {
            return StartsWith(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if this string starts with a specified string
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns>True if string starts with; otherwise false</returns>
        public bool StartsWith(IDescriptor other, StringComparison stringComparison)
        {
            // This reads GetValue directly instead of using TryGetValue; the behaviour is the same
            // because both treat null as false.
            var left = GetValue()?.ToString();
            if (left == null)
                return false;
            return TryGetValue(other, out var right) && right != null && left.StartsWith(right, stringComparison);
        }

        /// <summary>
        ///     Determines if this string ends with a specified string ignorning case
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <returns>True if string ends with; otherwise false</returns>
        public override bool EndsWith(IDescriptor other)
        {
            return EndsWith(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if this string ends with a specified string
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns>True if string ends with; otherwise false</returns>
        public bool EndsWith(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            // An empty right value matches any left value, as string.EndsWith does.
            return TryGetValue(other, out var right) && right != null && left.EndsWith(right, stringComparison);
        }

        /// <summary>
        ///     Determines if this string matches another string ignorning case
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <returns>True if string matches; otherwise false</returns>
        public override bool Matches(IDescriptor other)
        {
            return Matches(other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///     Determines if this string matches another string using regex
        /// </summary>
        /// <param name="other">Other descriptor to evaluate</param>
        /// <param name="stringComparison">Determines if string comparison should ignore letter casing or not</param>
        /// <returns>True if string matches; otherwise false</returns>
        public bool Matches(IDescriptor other, StringComparison stringComparison)
        {
            if (!TryGetValue(out var left))
                return false;
            if (TryGetValue(other, out var right) && right != null)
            {
                var options = RegexOptions.None;
                // The ignore-case members of StringComparison all have odd values, so an odd value
                // turns on case-insensitive regex matching. For example, OrdinalIgnoreCase is 5
                // and Ordinal is 4.
                if ((int)stringComparison % 2 != 0) options |= RegexOptions.IgnoreCase;
                // The other value is used as the regex pattern; an invalid pattern throws
                // ArgumentException.
                return Regex.IsMatch(left, right, options);
            }
            return false;
        }
    }
}

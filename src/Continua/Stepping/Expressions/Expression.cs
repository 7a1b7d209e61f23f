/*
 * Holds a comparison of two strings, Left and Right, joined by an Operator, with a flag that
 * chooses ordinal or ordinal case-insensitive matching. Equals and GetHashCode both read that
 * flag, so expressions with the same flag and text that matches under it compare and hash alike.
 * ToString renders the expression as text and Copy gives a shallow clone. ContainsVariables and
 * ContainsObject scan both operands for single percent signs and for dollar-prefixed
 * object.property references, skipping doubled signs.
 */
using System;
using Continua.Common.Expressions;
using Continua.Shared.Extensions;
using StringExtensions = Continua.Shared.Extensions.StringExtensions;

namespace Continua.Stepping.Expressions
{
    public class Expression
    {
        /// <summary>
        /// Leaves CaseSensitiveComparison at its default of false, unlike the three-argument
        /// constructor, which sets it to true.
        /// </summary>
        public Expression()
        {
        }

        public Expression(string left, Operator @operator, string right)
        {
            Left = left;
            Operator = @operator;
            Right = right;
            CaseSensitiveComparison = true;
        }

        /// <summary>
        /// Chains to the three-argument constructor first, so the explicit flag set here overrides
        /// its default of true.
        /// </summary>
        public Expression(string left, Operator @operator, string right, bool caseSensitiveComparison)
            : this(left, @operator, right)
        {
            CaseSensitiveComparison = caseSensitiveComparison;
        }

        /// <summary>
        /// This is what is evaluated
        /// </summary>
       
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        // ReSharper disable once StringLiteralTypo
        [System.ComponentModel.DataAnnotations.StringLength(10240)]
        public virtual string Left { get; set; }

        public virtual Operator Operator { get; set; }

        // ReSharper disable once StringLiteralTypo
        [System.ComponentModel.DataAnnotations.StringLength(10240)]
        public virtual string Right { get; set; }

        public virtual bool CaseSensitiveComparison { get; set; }

        public override string ToString()
        {
            // The operator's enum name is passed through DeCamelCase and then lowercased before it
            // is placed between the two quoted operands.
            return string.Format("'{0}' {1} '{2}'", Left, 
                Enum.GetName(typeof (Operator), Operator).DeCamelCase().ToLowerInvariant(), Right);
        }

        public virtual Expression Copy()
        {
            // MemberwiseClone copies every field, so the clone keeps the same operands, operator
            // and comparison flag.
            return (Expression) MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Expression;
            if (other == null)
            {
                return false;
            }
            // The flag of this instance picks the string comparison, but the final check also
            // requires both flags to match, so a case-sensitive and a case-insensitive expression
            // are never equal.
            StringComparison comparison = CaseSensitiveComparison ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return string.Equals(Left, other.Left, comparison) && Operator == other.Operator &&
                   string.Equals(Right, other.Right, comparison) &&
                   CaseSensitiveComparison.Equals(other.CaseSensitiveComparison);
        }

        public override int GetHashCode()
        {
            // Null operands hash as empty strings, and the same comparer as in Equals keeps the
            // hashes of equal expressions equal.
            StringComparer comparer = CaseSensitiveComparison ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            return comparer.GetHashCode(Left ?? string.Empty) ^ Operator.GetHashCode() ^ comparer.GetHashCode(Right ?? string.Empty);
        }

        public bool ContainsVariables()
        {
            if (!string.IsNullOrEmpty(Left))
            {
                // Removing "%%" first means a doubled sign does not count: "100%%" becomes "100"
                // and gives false, while "%Name%" gives true.
                string left = Left.Replace("%%", "");
                if (left.Contains("%"))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(Right))
            {
                string right = Right.Replace("%%", "");
                if (right.Contains("%"))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ContainsObject(string objectName, string propertyName = "")
        {
            // With the default empty propertyName this builds "$build." for "Build", which matches
            // any property of that object; both arguments must be non-null because ToLower is
            // called on them.
            string objectProp = string.Format("${0}.{1}", objectName.ToLower(), propertyName.ToLower());
            if (!string.IsNullOrEmpty(Left))
            {
                // "$$" is dropped before the lowercase search, so "Value $Build.Id" contains
                // "$build.id" and returns true.
                string left = Left.Replace("$$", "");
                if (left.ToLower().Contains(objectProp))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(Right))
            {
                string right = Right.Replace("$$", "");
                if (right.ToLower().Contains(objectProp))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

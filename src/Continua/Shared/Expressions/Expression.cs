/*
 * Models a condition as a left operand, an Operator and a right operand, plus a flag for
 * case-sensitive comparison. Equality and hashing honour that flag, so when it is off, expressions
 * that differ only in letter case are equal. The class also renders a quoted readable form and
 * copies itself shallowly. It scans operands for '%' variable markers and '$object.property'
 * tokens, ignoring doubled markers.
 */
using System;
using Continua.Common.Expressions;
using Continua.Shared.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Continua.Shared.Expressions
{
    public class Expression
    {
        #region Constructors

        /// <summary>
        /// Here CaseSensitiveComparison keeps the bool default of false, unlike the other
        /// constructors, which set it to true unless told otherwise.
        /// </summary>
        public Expression()
        {
        }

        /// <summary>
        /// A check that the left value exists, such as an agent requirement "$Agent.MSBuild$".
        /// </summary>
        public Expression(string left)
            : this(left, Operator.Exists, null)
        {
        }

        public Expression(string left, Operator @operator, string right)
        {
            Left = left;
            Operator = @operator;
            Right = right;
            CaseSensitiveComparison = true;
        }

        public Expression(string left, Operator @operator, string right, bool caseSensitiveComparison)
            : this(left, @operator, right)
        {
            CaseSensitiveComparison = caseSensitiveComparison;
        }

        #endregion

        #region Properties

        [Required(AllowEmptyStrings = true)]
        [StringLength(10240)]
        public virtual string Left { get; set; }

        public virtual Operator Operator { get; set; }

        [StringLength(10240)]
        public virtual string Right { get; set; }

        public virtual bool CaseSensitiveComparison { get; set; }

        #endregion

        #region Methods

        public override string ToString()
        {
            var symbol = Enum.GetName(typeof (Operator), Operator).DeCamelCase(CaseChangeType.SentenceCase, false, null);
            // Each operand is wrapped in single quotes, so a null Right renders as ''.
            return "'" + Left + "' " + symbol + " '" + Right + "'";
        }

        public virtual Expression Copy()
        {
            // The copy is shallow and keeps the runtime type of any subclass. Because the
            // properties are strings, enums and bools, changing the copy does not affect the
            // original.
            return (Expression) MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            var expression = obj as Expression;
            if (expression == null) return false;
            // This instance's flag chooses the string comparison. The last check also requires
            // both flags to match, so a case-sensitive and a case-insensitive expression are never
            // equal.
            var comparison = CaseSensitiveComparison ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return string.Equals(Left, expression.Left, comparison) && Operator == expression.Operator && string.Equals(Right, expression.Right, comparison) && CaseSensitiveComparison == expression.CaseSensitiveComparison;
        }

        public override int GetHashCode()
        {
            var comparer = CaseSensitiveComparison ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            // The flag is left out of the hash. Null operands hash like empty strings, and a
            // case-insensitive comparer hashes "ABC" and "abc" alike, so equal objects still hash
            // equally.
            return comparer.GetHashCode(Left ?? string.Empty) ^ Operator.GetHashCode() ^ comparer.GetHashCode(Right ?? string.Empty);
        }

        public bool ContainsVariables()
        {
            if (!string.IsNullOrEmpty(Left))
            {
                // "%%" is stripped first, so only a lone percent counts: "50%% done" gives false
                // and "%Build%" gives true.
                if (Left.Replace("%%", "").Contains("%")) return true;
            }
            if (!string.IsNullOrEmpty(Right))
            {
                if (Right.Replace("%%", "").Contains("%")) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if an object name and optionally, a property name is found in the left or right portion of the expression.
        /// </summary>
        public bool ContainsObject(string objectName, string propertyName = "")
        {
            // The token and both operands are lower-cased, so matching ignores case whatever
            // CaseSensitiveComparison says. ToLower is called on both arguments, so neither may be
            // null. With an empty propertyName the token is "$agent.", which matches any property
            // of that object.
            var propertyToken = string.Format("${0}.{1}", objectName.ToLower(), propertyName.ToLower());
            if (!string.IsNullOrEmpty(Left))
            {
                // Doubled dollar signs are removed before searching, so "$$Agent.x" becomes
                // "agent.x" and is not counted as a reference.
                var left = Left.Replace("$$", "").ToLower();
                if (left.Contains(propertyToken)) return true;
            }

            if (!string.IsNullOrEmpty(Right))
            {
                var right = Right.Replace("$$", "").ToLower();
                if (right.Contains(propertyToken)) return true;
            }
            return false;
        }

        #endregion
    }
}

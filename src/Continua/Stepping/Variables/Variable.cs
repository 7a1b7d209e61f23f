/*
 * A named, typed value scoped to a VariableNamespace, with flags for masking, environment export,
 * constancy and expression expansion. Password values are kept encrypted in the backing field and
 * decrypted on read, while EncryptedValue exposes the stored form directly. Empty input is
 * replaced by a per-type default when assigned. Equality and hashing use the "namespace.name" key,
 * compared case-insensitively. ElementType must be set before Value, because the setter chooses
 * encryption and defaults from the type in effect at assignment.
 */
using Continua.Common.Expressions;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// Business object representation of a Variable.
    /// </summary>
    public class Variable
    {
        /// <summary>
        /// Holds ciphertext when ElementType is Password and the plain value otherwise.
        /// </summary>
        private string _value;

        public Variable()
        {
        }

        /// <summary>
        /// ElementType is assigned before Value so the setter encrypts or picks a default using the
        /// right type.
        /// </summary>
        public Variable(string name, VariableNamespace @namespace, string desc, string value, ElementType type)
        {
            Name = name;
            Namespace = @namespace;
            Description = desc;
            ElementType = type;
            Value = value;
        }

        /// <summary>
        /// Creates a Variable.
        /// </summary>
        /// <param name="availableAsEnv">Whether this variable will be put into the OS's environment variables.</param>
        public Variable(string name, VariableNamespace @namespace, string desc, string value, ElementType type, bool availableAsEnv)
            : this(name, @namespace, desc, value, type)
        {
            AvailableAsEnvironmentVariable = availableAsEnv;
        }

        /// <summary>
        /// Creates a Variable.
        /// </summary>
        /// <param name="availableAsEnv">Whether this variable will be put into the OS's environment variables.</param>
        /// <param name="constant">Whether this variable should be constant once inserted into the variable body.</param>
        /// <param name="maskValue">Whether this variable should be hiddin in the body and the UI.</param>
        public Variable(string name, VariableNamespace @namespace, string desc, string value, ElementType type, bool availableAsEnv, bool constant, bool maskValue, bool expandExpressions) :
            this(name, @namespace, desc, value, type, availableAsEnv)
        {
            Constant = constant;
            MaskValue = maskValue;
            ExpandExpressions = expandExpressions;
        }

        public virtual Guid Id { get; set; }

        [Required]
        [StringLength(128)]
        [RegularExpression(@"^[\w\d\-]+$", ErrorMessage = "Variable Name  can only contain alphanumeric characters without spaces.")]
        public virtual string Name { get; set; }

        [StringLength(256)]
        public virtual string Description { get; set; }

        public virtual bool MaskValue { get; set; }

        [StringLength(10485760)]
        public virtual string Value
        {
            get
            {
                // The type is checked at read time, so the stored form has to match the current
                // ElementType.
                return ElementType == ElementType.Password
                           ? _value.Decrypt()
                           : _value;
            }
            set
            {
                // Null or empty input is swapped for a type default: Numeric becomes "0", the date
                // and time types become the current UTC time, and a Password keeps null or empty
                // unencrypted.
                if (string.IsNullOrEmpty(value))
                {
                    _value = SetDefaultValue(value);
                    return;
                }

                _value = ElementType == ElementType.Password
                             ? value.Encrypt()
                             : value;
            }
        }

        /// <summary>
        /// Reads and writes the stored form directly, with no encryption, decryption or defaulting.
        /// </summary>
        public virtual string EncryptedValue
        {
            get { return _value; }
            set { _value = value; }
        }

        [Required]
        public virtual VariableNamespace Namespace { get; set; }

        private string SetDefaultValue(string value)
        {
            // The setter only calls this with null or empty input, so this early return never
            // fires from there.
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            switch (ElementType)
            {
                case ElementType.Numeric:
                    return "0";

                case ElementType.DateTime:
                    // Uses a fixed format with a literal 'Z', so the text does not depend on the
                    // current culture's date pattern.
                    return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

                case ElementType.Date:
                    return DateTime.UtcNow.Date.ToString("yyyy-MM-dd'Z'");

                case ElementType.Time:
                    return DateTime.UtcNow.ToString("HH:mm:ss'Z'");

                case ElementType.Password:
                    // Keeps null distinct from empty for passwords; every other type turns null
                    // into a non-null default.
                    return value == null ? null : string.Empty;

                default:
                    return string.Empty;
            }
        }

        [Required]
        public virtual ElementType ElementType { get; set; }

        public virtual bool ExpandExpressions { get; set; }

        public virtual bool AvailableAsEnvironmentVariable { get; set; }

        public virtual bool Constant { get; protected set; }

        public virtual string Key
        {
            // With no namespace the key is just ".Name", so all unscoped variables with the same
            // name compare equal.
            get { return string.Format("{0}.{1}", Namespace?.Name, Name); }
        }
        
        public override bool Equals(object obj)
        {
            var otherVariable = obj as Variable;
            if (otherVariable == null)
            {
                return false;
            }
            // Two variables with the same key are equal even if their Id, value or type differ.
            return string.Equals(Key, otherVariable.Key, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Uses the same comparer as Equals, so equal variables always hash alike in sets and
            // dictionaries.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}: {1}", Name, Value);
        }

        public virtual Guid CloneId { get; set; }

        public virtual Variable Copy()
        {
            // MemberwiseClone is shallow, so the copy shares the Namespace reference and the
            // stored value string with the original.
            var variable = (Variable)MemberwiseClone();

            // The copy gets an empty Id and records the source's Id in CloneId.
            variable.Id = Guid.Empty;
            variable.CloneId = Id;
            return variable;
        }

        public virtual VariableInfo AsVariableInfo()
        {
            // Only the Logical type is flagged as boolean; the value goes through the Value
            // getter, so Password values come out decrypted.
            bool isBoolean = ElementType == ElementType.Logical;
            return new VariableInfo(Name, Value, MaskValue, isBoolean);
        }

        public virtual bool OverridesParent
        { 
            get
            {
                if (Namespace == null)
                {
                    return false;
                }

                // Starts at the parent, not at this namespace, and stops at the first ancestor
                // that defines the same name.
                for (var ns = Namespace.Parent; ns != null; ns = ns.Parent)
                {
                    if (ns.Exists(Name))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}

/*
 * Holds one named, typed variable that belongs to a VariableNamespace. Its value is kept in a
 * private field, encrypted when the type is Password or MaskValue is set, and decrypted on read.
 * Empty values are replaced by a type-specific default when assigned. Equality and hashing use the
 * namespace-qualified Key, not Id. Because the Value setter reads ElementType and MaskValue, those
 * must be assigned before Value for encryption to match them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Continua.Common.Expressions;
using Continua.Core.EntityValidation;
using Continua.Shared.Extensions;

namespace Continua.Shared.Variables
{
    public class Variable
    {
        /// <summary>
        /// Holds the stored form of Value: ciphertext for Password or masked variables, plain text
        /// otherwise.
        /// </summary>
        private string _value;

        #region ctor

        public Variable()
        {
        }

        public Variable(string name, VariableNamespace @namespace, string desc, string value, ElementType type)
        {
            Name = name;
            Namespace = @namespace;
            Description = desc;
            // ElementType is set ahead of Value because the setter checks it to choose encryption;
            // MaskValue is still false at this point.
            ElementType = type;
            Value = value;
        }

        public Variable(string name, VariableNamespace @namespace, string desc, string value, ElementType type, bool availableAsEnv)
            : this(name, @namespace, desc, value, type)
        {
            AvailableAsEnvironmentVariable = availableAsEnv;
        }

        /// <summary>
        /// Constant, MaskValue and ExpandExpressions are set after the chained constructor has
        /// already stored Value, so Value is stored again once MaskValue is set.
        /// </summary>
        public Variable(string name,
            VariableNamespace @namespace,
            string desc,
            string value,
            ElementType type,
            bool availableAsEnv,
            bool constant,
            bool maskValue,
            bool expandExpressions) : this(name, @namespace, desc, value, type, availableAsEnv)
        {
            Constant = constant;
            MaskValue = maskValue;
            ExpandExpressions = expandExpressions;
            Value = value;
        }

        #endregion

        public virtual Guid Id { get; set; }

        /// <summary>
        /// The pattern accepts one or more letters, digits, underscores or hyphens, so
        /// "Build-Number" passes while "Build Number" and names containing dots fail.
        /// </summary>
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
                try
                {
                    // A stored string that does not decrypt is returned unchanged, and a
                    // FormatException thrown inside this block makes the getter return null.
                    if (ElementType == ElementType.Password || MaskValue)
                    {
                        if (_value.TryDecrypt(out var value, out _))
                            return value;

                        return _value;
                    }
                }
                catch (FormatException)
                {
                    return null;
                }

                return _value;
            }
            set
            {
                // Null or empty input never reaches Encrypt but goes to SetDefaultValue, so a
                // Numeric variable set to "" reads back as "0".
                if (string.IsNullOrEmpty(value))
                {
                    _value = SetDefaultValue(value);
                    return;
                }

                if (ElementType == ElementType.Password || MaskValue)
                {
                    _value = value.Encrypt();
                    return;
                }

                _value = value;
            }
        }

        /// <summary>
        /// Reads and writes _value with no encryption or decryption, so it yields ciphertext for
        /// protected variables and expects values already in stored form.
        /// </summary>
        public virtual string EncryptedValue
        {
            get => _value;
            set => _value = value;
        }

        [Required]
        public virtual VariableNamespace Namespace { get; set; }

        #region support

        /// <summary>
        /// Reached only with null or empty input; date and time defaults come from the current UTC
        /// clock with a literal Z suffix.
        /// </summary>
        private string SetDefaultValue(string value)
        {
            if (!string.IsNullOrEmpty(value)) return value;

            switch (ElementType)
            {
                case ElementType.Numeric:
                    return "0";
                case ElementType.DateTime:
                {
                    var date = DateTime.UtcNow;
                    return date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                }
                case ElementType.Date:
                {
                    var date = DateTime.UtcNow;
                    date = date.Date;
                    return date.ToString("yyyy-MM-dd'Z'");
                }
                case ElementType.Time:
                {
                    var date = DateTime.UtcNow;
                    return date.ToString("HH:mm:ss'Z'");
                }
                // Keeps null as null and empty as string.Empty, preserving the difference.
                case ElementType.Password:
                {
                    if (value == null)
                        return value;

                    return string.Empty;
                }
                case ElementType.Text:
                default:
                    return string.Empty;
            }
        }
        #endregion
        [Required]
        public virtual ElementType ElementType { get; set; }
        public virtual bool ExpandExpressions { get; set; }
        public virtual bool AvailableAsEnvironmentVariable { get; set; }
        public virtual bool Constant { get; protected set; }
        /// <summary>
        /// For namespace Project and name Version this gives "Project.Version"; with no namespace
        /// it becomes ".Version".
        /// </summary>
        public virtual string Key => Namespace?.Name + "." + Name;

        /// <summary>
        /// Equality and GetHashCode both use the Key with a culture-sensitive, case-insensitive
        /// comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            var v = obj as Variable;
            if (v == null)
                return false;

            return string.Equals(Key, v.Key, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
        }

        public override string ToString()
        {
            return Name + ": " + Value;
        }

        public virtual Guid CloneId { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares Namespace and keeps _value in stored form
        /// without re-encrypting; clearing Id marks it unsaved while CloneId records the source.
        /// </summary>
        public virtual Variable Copy()
        {
            var copy = (Variable)MemberwiseClone();
            copy.Id = Guid.Empty;
            copy.CloneId = Id;
            return copy;
        }

        /// <summary>
        /// True when any ancestor above Namespace defines the same name, compared
        /// case-insensitively by Exists; a variable without a namespace never overrides.
        /// </summary>
        public virtual bool OverridesParent
        {
            get
            {
                if (Namespace == null)
                    return false;

                for (var space = Namespace.Parent; space != null; space = space.Parent)
                {
                    if (space.Exists(Name))
                        return true;
                }

                return false;
            }
        }

        public virtual bool Persisted { get; set; }

        public virtual bool UpdatedDuringBuild { get; set; }
    }
}

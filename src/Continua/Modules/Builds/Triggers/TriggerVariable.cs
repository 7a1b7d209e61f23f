/*
 * A named value attached to a trigger, with validation attributes limiting the name's length and
 * pattern and the value's length. Equality and hashing use Name alone, so two variables with the
 * same name are equal even when their values or ids differ. Copy produces a shallow clone with the
 * Id cleared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Continua.Core.Entities;


namespace Continua.Modules.Builds.Triggers
{
    public class TriggerVariable
    {
        public TriggerVariable() { }

        public TriggerVariable(string name, string value)
            : this()
        {
            Name = name;
            Value = value;
        }

        public virtual Guid Id { get; set; }

        [Required]
        [StringLength(128)]
        [RegularExpression("^(?:\\w|\\w[\\w \\{\\-\\}\\.\\(\\)\\:]*[\\w\\{\\-\\}\\.\\(\\)\\:]+)$", ErrorMessage = "Trigger Variable Name  must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
        public virtual string Name { get; set; }

        /// <summary>
        /// AllowEmptyStrings lets an empty Value pass; only null fails the Required check.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [StringLength(10240)]
        public virtual string Value { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as TriggerVariable;

            if (other == null)
                return false;

            // Value and Id are deliberately ignored here, and the comparison of Name is
            // case-sensitive.
            if (Name == other.Name)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes Name, matching equality, so two equal variables give the same hash code.
            return Name == null ? 0 : Name.GetHashCode();
        }

        public virtual TriggerVariable Copy()
        {
            // MemberwiseClone copies the Id, Name and Value fields, and the Id is then reset so
            // the copy does not share the source's Id.
            var copy = (TriggerVariable)MemberwiseClone();
            copy.Id = Guid.Empty;

            return copy;
        }
    }
}

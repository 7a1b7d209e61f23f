/*
 * Holds a named, typed variable value for transfer, with each Order value fixing that member's
 * position in the serialized contract. The value-taking constructors mask a non-empty password
 * before storing it. Clone copies through those constructors, so a clone of a Password variable
 * with a non-empty Value holds the mask.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using ProtoBuf;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract( Name = "Variable" )]
    public class VariableDTO : DataTransferObject 
    {
        public VariableDTO()
        {
        }

        public VariableDTO(string name, string desc, string value, ElementType type)
        {
            Name = name;
            Description = desc;
            ElementType = type;
            // Masking happens only at construction: a Value set later through the property is
            // stored as given, and a null or empty password passes through unmasked.
            if (ElementType == ElementType.Password && !string.IsNullOrEmpty(value))
            {
                Value = "**********";
            }
            else
            {
                Value = value;
            }
        }

        /// <summary>
        /// Runs the masking constructor first, then sets only the environment flag.
        /// </summary>
        public VariableDTO(string name, string desc, string value, ElementType type, bool availableAsEnv)
            : this(name, desc, value, type)
        {
            AvailableAsEnvironmentVariable = availableAsEnv;
        }

        [DataMember( Order = 1 )]
        public Guid Id { get; set; }

        [DataMember( Order = 2 )]
        public string Name { get; set; }

        [DataMember( Order = 3 )]
        public string Description { get; set; }
        
        /// <summary>
        /// Keeps an empty string as empty rather than turning it into null wherever DataAnnotations
        /// display and binding honour this attribute.
        /// </summary>
        [DataMember( Order = 4 )]
        [DisplayFormat( ConvertEmptyStringToNull = false )]
        public string Value { get; set; }

        [DataMember(Order = 5)]
        public ElementType ElementType { get; set; }

        [DataMember( Order = 6 )]
        public bool AvailableAsEnvironmentVariable { get; set; }

        [DataMember( Order = 7 )]
        public bool Constant { get; set; }

        public override object Clone()
        {
            // Constant is set in an initializer because no constructor takes it.
            return new VariableDTO(Name, Description, Value, ElementType, AvailableAsEnvironmentVariable) { Constant = Constant };
        }
    }
}

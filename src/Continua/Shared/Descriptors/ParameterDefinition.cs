/*
 * Immutable record of one function parameter: its name, its expected argument type, and whether it
 * is required.
 */
using System;

namespace Continua.Shared.Descriptors
{
    public struct ParameterDefinition
    {
        public Type Type { get; }

        public bool IsRequired { get; }

        public string Name { get; }

        public ParameterDefinition(string name, Type type, bool isRequired = true)
        {
            Name = name;
            Type = type;
            IsRequired = isRequired;
        }
    }
}

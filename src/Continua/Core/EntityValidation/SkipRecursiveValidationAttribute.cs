using System;

namespace Continua.Core.EntityValidation
{
    /// <summary>
    /// Marks a property whose value Validation does not validate along with its owner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SkipRecursiveValidationAttribute : Attribute
    {
    }
}

using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using ValidationException = Continua.Shared.Exceptions.ValidationException;

namespace Continua.Core.EntityValidation
{
    /// <summary>
    /// Validates an entity by its data annotations, and the objects and collection items that
    /// its properties hold, except those marked with SkipRecursiveValidation.
    /// </summary>
    public static class Validation
    {
        public static bool Validate<T>(T instance, out IList<ValidationResult> results)
        {
            results = new List<ValidationResult>();
            Validate(instance, results, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return results.Count == 0;
        }

        /// <summary>
        /// Throws a ValidationException that lists all failed validations.
        /// </summary>
        public static void ValidateOrThrow<T>(this T instance)
        {
            if (!Validate(instance, out var results))
            {
                throw new ValidationException(results);
            }
        }

        private static void Validate(object instance, IList<ValidationResult> results, HashSet<object> visited)
        {
            if (instance == null || instance is string || instance.GetType().IsValueType || !visited.Add(instance))
                return;

            Validator.TryValidateObject(instance, new ValidationContext(instance), results, true);

            foreach (var property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.PropertyType == typeof(string) ||
                    property.PropertyType.IsValueType || property.IsDefined(typeof(SkipRecursiveValidationAttribute), true))
                    continue;

                var value = property.GetValue(instance);
                if (value is IEnumerable items)
                {
                    foreach (var item in items)
                        Validate(item, results, visited);
                }
                else
                {
                    Validate(value, results, visited);
                }
            }
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

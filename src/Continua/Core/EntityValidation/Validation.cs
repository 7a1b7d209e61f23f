using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using ValidationException = Continua.Shared.Exceptions.ValidationException;

namespace Continua.Core.EntityValidation
{
    /// <summary>
    /// Validates an entity by its data annotations, and the objects and collection items of the
    /// product's own types that its own properties hold, except those marked with
    /// SkipRecursiveValidation. Framework and NHibernate objects it reaches are neither validated
    /// nor read.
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
                    property.PropertyType.IsValueType || !IsOwn(property.DeclaringType) || property.IsDefined(typeof(SkipRecursiveValidationAttribute), true))
                    continue;

                var value = property.GetValue(instance);
                if (value is IEnumerable items)
                {
                    foreach (var item in items)
                        if (IsOwn(item?.GetType()))
                            Validate(item, results, visited);
                }
                else if (IsOwn(value?.GetType()))
                {
                    Validate(value, results, visited);
                }
            }
        }

        /// <summary>
        /// Whether a type or one of its base types (as for NHibernate's proxies of entities) is the
        /// product's own: its namespace is Continua or Continua.*.
        /// </summary>
        private static bool IsOwn(Type type)
        {
            for (; type != null; type = type.BaseType)
                if (type.Namespace == "Continua" || type.Namespace?.StartsWith("Continua.") == true)
                    return true;
            return false;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

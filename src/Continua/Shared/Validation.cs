/*
 * Checks an object's data-annotation attributes and throws the project's own exception, carrying
 * every collected failure, when any check fails.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Continua.Shared.Exceptions;

namespace Continua.Shared
{
    public static class Validation
    {
        public static void ValidateOrThrow<T>(T instance)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(instance);
            // Passing true checks every validation attribute on each property, not only Required
            // ones.
            var isInstanceValid = Validator.TryValidateObject(instance, context, results, true);

            if (isInstanceValid)
            {
                return;
            }

            // The Exceptions prefix picks the project's exception over the DataAnnotations class
            // of the same name.
            throw new Exceptions.ValidationException(results);
        }
    }
}

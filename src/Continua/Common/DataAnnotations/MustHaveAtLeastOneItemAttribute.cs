/*
 * Validation attribute that accepts only values that are an IList with at least one element.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace Continua.Common.DataAnnotations
{
    public sealed class MustHaveAtLeastOneItemAttribute : ValidationAttribute
    {
        public override Boolean IsValid(Object value)
        {
            // A null or non-IList value makes the lifted comparison null > 0, which is false, so
            // validation fails.
            return (value as IList)?.Count > 0;
        }
    }
}

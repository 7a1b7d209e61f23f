using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Extensions
{
    public static partial class ObjectExtensions
    {
        /// <summary>
        /// True when value equals any of values: state.In(BuildState.BuildCompleted, BuildState.BuildFailed).
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        public static bool NotIn<T>(this T value, params T[] values)
        {
            return !value.In(values);
        }

        public static bool IsAnyOf<T>(this T value, IEnumerable<T> values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// The member of enum T with the same name as value.
        /// </summary>
        public static T ConvertTo<T>(this Enum value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value.ToString());
        }
    }
}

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
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Extensions
{
    public static partial class ObjectExtensions
    {
        public static bool IsAnyOf<T>(this T value, IEnumerable<T> values)
        {
            return values.Contains(value);
        }
    }
}

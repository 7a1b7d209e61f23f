using System.Linq;
using System.Linq.Dynamic.Core;

namespace Continua.Shared
{
    public static class IQueryableSortExtensions
    {
        /// <summary>
        /// Orders by a sort text such as "Name" or "Started desc" (see <see cref="Paging.Sort"/>).
        /// </summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string sort)
        {
            return DynamicQueryableExtensions.OrderBy(source, sort);
        }
    }
}

/*
 * Wraps one page of a sequence, together with the sequence's total item count, in a pageable
 * result, treating a null or empty source as an empty page with a total of zero.
 */
using Continua.Shared.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared
{
    public static class IEnumerablePagingExtensions
    {
        public static IPageableEnumeration<T> Paged<T>(this IEnumerable<T> source, Paging paging)
            where T : class
        {
            if (source == null)
            {
                // A null source produces an empty page instead of throwing, so callers get the
                // same result shape as for an empty sequence.
                return new PageableEnumeration<T>(new List<T>() as IEnumerable<T>, 0, paging);
            }

            // Count enumerates the source once, and Skip and Take enumerate it again, so a lazily
            // built source is evaluated twice.
            var count = source.Count();
            if (count == 0)
            {
                return new PageableEnumeration<T>(new List<T>() as IEnumerable<T>, 0, paging);
            }

            // ToArray keeps only the page, while count stays the full total; with 25 items,
            // SkipCount 20 and PageSize 10, the page holds the last five items and the total is
            // 25.
            return new PageableEnumeration<T>(source
                .Skip(paging.SkipCount)
                .Take(paging.PageSize)
                .ToArray(),
                count,
                paging);
        }
    }
}

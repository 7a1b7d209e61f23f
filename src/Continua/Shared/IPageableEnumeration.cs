using System;
using System.Collections.Generic;

namespace Continua.Shared
{
    /// <summary>
    /// One page of a longer list, with the size of the whole list.
    /// </summary>
    public interface IPageableEnumeration<T> : IEnumerable<T>
    {
        IList<T> Items { get; }
        int TotalCount { get; }
        int PageSize { get; }
        int PageNo { get; }

        /// <summary>
        /// False where the count was cut short, e.g. by a timeout.
        /// </summary>
        bool IsTotalCountCorrect { get; set; }

        /// <summary>
        /// The same page with each item mapped through Mapping&lt;T, TDestination&gt;.
        /// </summary>
        PageableEnumeration<TDestination> MapTo<TDestination>(Action<T, TDestination> afterMap = null);
    }
}

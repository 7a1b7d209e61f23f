using System.Runtime.Serialization;

namespace Continua.Shared
{
    /// <summary>
    /// Which page of a list to fetch: Page counts from 1. Sort is "Column [asc|desc]", and Filter is
    /// text each query reads in its own way.
    /// </summary>
    [DataContract]
    public class Paging
    {
        private const int DefaultPageSize = 20;

        public Paging()
            : this(1, DefaultPageSize)
        {
        }

        public Paging(int page, int pageSize)
            : this(page, pageSize, null, null)
        {
        }

        public Paging(int page, int pageSize, string sort, string filter)
        {
            Page = page;
            PageSize = pageSize;
            Sort = sort;
            Filter = filter;
        }

        /// <summary>
        /// The first page, of the default size.
        /// </summary>
        public static Paging Default => new Paging();

        /// <summary>
        /// The first page of the default size, held to that page.
        /// </summary>
        public static Paging Pinned => new Paging();

        /// <summary>
        /// One page holding every item.
        /// </summary>
        public static Paging None => new Paging(1, int.MaxValue);

        [DataMember(Order = 1)]
        public int Page { get; set; }

        [DataMember(Order = 2)]
        public int PageSize { get; set; }

        [DataMember(Order = 3)]
        public string Sort { get; set; }

        [DataMember(Order = 4)]
        public string Filter { get; set; }

        [DataMember(Order = 5)]
        public bool ShowDisabledConfigs { get; set; }

        /// <summary>
        /// How many items come before this page.
        /// </summary>
        public int SkipCount => Page > 1 ? (Page - 1) * PageSize : 0;
    }
}

/*
 * Holds one page of a list together with the total count, the page size and number it was cut
 * with, and a flag for whether that total is exact. Items are copied into a list when the page is
 * built, and enumerating the page walks that list. MapTo builds the same page over another element
 * type. Member orders are fixed for both DataContract and protobuf serialisation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Shared
{
    /// <summary>
    /// IgnoreListHandling makes protobuf-net write the members below rather than treat the type as
    /// a list because it is enumerable.
    /// </summary>
    [DataContract]
    [ProtoBuf.ProtoContract(IgnoreListHandling = true)]
    public class PageableEnumeration<T> : IPageableEnumeration<T>
    {
        public PageableEnumeration()
            : this(new List<T>(), 0, 0, 1)
        {
        }

        /// <summary>
        /// Takes size and number from the Paging, which must not be null because it is
        /// dereferenced.
        /// </summary>
        public PageableEnumeration(IEnumerable<T> items, int totalCount, Paging paging)
            : this(items, totalCount, paging.PageSize, paging.Page)
        {
        }

        public PageableEnumeration(IEnumerable<T> items, int totalCount, int pageSize, int pageNo)
        {
            // ToList enumerates the source once into a new list, so later changes to that sequence
            // don't reach the page; null items throws ArgumentNullException.
            Items = items.ToList();
            TotalCount = totalCount;
            PageSize = pageSize;
            PageNo = pageNo;
            // Every constructor marks the total exact; only the setter can clear it.
            IsTotalCountCorrect = true;
        }

        /// <summary>
        /// Each read builds a new instance: no items, total and size 0, page 1.
        /// </summary>
        public static PageableEnumeration<T> Empty => new PageableEnumeration<T>();

        [DataMember(Order = 1)]
        public IList<T> Items { get; set; }

        [DataMember(Order = 2)]
        public int TotalCount { get; set; }

        [DataMember(Order = 3)]
        public int PageSize { get; set; }

        [DataMember(Order = 4)]
        public int PageNo { get; set; }

        [DataMember(Order = 5)]
        public bool IsTotalCountCorrect { get; set; }

        /// <summary>
        /// Lets a client tell whether the page changed since it last fetched it.
        /// </summary>
        [DataMember(Order = 6)]
        public int HashCode { get; set; }

        public PageableEnumeration<TDestination> MapTo<TDestination>(Action<T, TDestination> afterMap = null)
        {
            // The object initializer copies the flag and HashCode, which the constructor would
            // otherwise set to true and 0.
            return new PageableEnumeration<TDestination>(Mapping<T, TDestination>.Map(Items, afterMap), TotalCount, PageSize, PageNo)
            {
                IsTotalCountCorrect = IsTotalCountCorrect,
                HashCode = HashCode
            };
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

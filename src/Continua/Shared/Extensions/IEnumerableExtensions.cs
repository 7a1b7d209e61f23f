using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Continua.Shared.Extensions
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// How ToCommaDelimitedList quotes each item: never, always with ' or ", in " only when
        /// the item holds a space (OnlySpaces) or a comma, space or quote (IfPresent).
        /// </summary>
        public enum Quotes
        {
            NeverQuote,
            Single,
            Double,
            OnlySpaces,
            IfPresent
        }

        /// <summary>
        /// True for null or no items; with ignoreNullItems, also when every item is null.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source, bool ignoreNullItems = false)
        {
            return source == null || (ignoreNullItems ? !source.Any(x => x != null) : !source.Any());
        }

        /// <summary>
        /// The page as a PageableEnumeration, for a service to return: itself when it is one, else
        /// a copy.
        /// </summary>
        public static PageableEnumeration<T> AsPageable<T>(this IPageableEnumeration<T> source)
        {
            return source as PageableEnumeration<T>
                   ?? new PageableEnumeration<T>(source.Items, source.TotalCount, source.PageSize, source.PageNo) { IsTotalCountCorrect = source.IsTotalCountCorrect };
        }

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Adds the items the list does not hold yet.
        /// </summary>
        public static void AddRangeUnique<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                if (!list.Contains(item))
                {
                    list.Add(item);
                }
            }
        }

        public static void AddIfNotNull<T>(this IList<T> list, T item)
        {
            if (item != null)
            {
                list.Add(item);
            }
        }

        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static bool ContainsAny<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Any(predicate);
        }

        /// <summary>
        /// The first item for each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return source.DistinctBy(keySelector, EqualityComparer<TKey>.Default);
        }

        /// <summary>
        /// DistinctBy with string keys compared case-insensitively.
        /// </summary>
        public static IEnumerable<T> DistinctCI<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var comparer = typeof(TKey) == typeof(string) ? (IEqualityComparer<TKey>)StringComparer.OrdinalIgnoreCase : EqualityComparer<TKey>.Default;
            return source.DistinctBy(keySelector, comparer);
        }

        private static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            var seen = new HashSet<TKey>(comparer);
            return source.Where(item => seen.Add(keySelector(item))).ToList();
        }

        /// <summary>
        /// The items in lists of size items, the last one shorter.
        /// </summary>
        public static IEnumerable<List<T>> BatchBy<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            return source.BatchBy(size);
        }

        public static IEnumerable<TResult> Batch<T, TResult>(this IEnumerable<T> source, int size, Func<IEnumerable<T>, TResult> resultSelector)
        {
            return source.BatchBy(size).Select(resultSelector);
        }

        /// <summary>
        /// Zip over any number of sequences: the selector gets the items at one position, first
        /// sequence first; it stops at the end of the shortest.
        /// </summary>
        public static IEnumerable<TResult> ZipMany<T, TResult>(this IEnumerable<T> first, Func<T[], TResult> selector, params IEnumerable<T>[] others)
        {
            var enumerators = new[] { first }.Concat(others).Select(s => s.GetEnumerator()).ToArray();
            while (enumerators.All(e => e.MoveNext()))
            {
                yield return selector(enumerators.Select(e => e.Current).ToArray());
            }
        }

        public static IEnumerable<T> OrderByRandom<T>(this IEnumerable<T> source)
        {
            return source.OrderBy(x => Utils.ConcurrentRandom.Next());
        }

        /// <summary>
        /// Puts the list's items in a random order, in place.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = Utils.ConcurrentRandom.Next(i + 1);
                var item = list[i];
                list[i] = list[j];
                list[j] = item;
            }
        }

        /// <summary>
        /// A hash of the items' content (their JSON), in order, the same from run to run, so it
        /// can be stored and compared later.
        /// </summary>
        public static string GetSequenceHashCode<T>(this IEnumerable<T> source)
        {
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(source)));
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The items' hash codes combined in order.
        /// </summary>
        public static int GetSimpleSequenceHashCode<T>(this IEnumerable<T> source)
        {
            unchecked
            {
                return source.Aggregate(17, (hash, item) => hash * 31 + (item == null ? 0 : item.GetHashCode()));
            }
        }

        /// <summary>
        /// The items joined with ",", each quoted as quotes says; with trimItems each is trimmed
        /// and empty ones are left out.
        /// </summary>
        public static string ToCommaDelimitedList(this IEnumerable<string> items, Quotes quotes = Quotes.NeverQuote, bool trimItems = false)
        {
            if (items == null)
            {
                return string.Empty;
            }

            if (trimItems)
            {
                items = items.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim());
            }
            return string.Join(",", items.Select(x => Quote(x, quotes)));
        }

        private static string Quote(string item, Quotes quotes)
        {
            switch (quotes)
            {
                case Quotes.Single:
                    return "'" + item + "'";
                case Quotes.Double:
                    return "\"" + item + "\"";
                case Quotes.OnlySpaces:
                    return item != null && item.Contains(" ") ? "\"" + item + "\"" : item;
                case Quotes.IfPresent:
                    return item != null && item.IndexOfAny(new[] { ',', ' ', '"' }) >= 0 ? "\"" + item + "\"" : item;
                default:
                    return item;
            }
        }

        /// <summary>
        /// The items as an English list: "a, b, and c" ("a, b and c" without useSerialComma) and
        /// "a and b" ("a, b" without showAndWhenTwoItems).
        /// </summary>
        public static string ToCommaDelimitedEnglishSentance(this IEnumerable<string> items, bool showAndWhenTwoItems = true, bool useSerialComma = true, bool makeEachElementUnique = true)
        {
            var list = (makeEachElementUnique ? items.Distinct() : items).ToList();
            switch (list.Count)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return list[0];
                case 2:
                    return list[0] + (showAndWhenTwoItems ? " and " : ", ") + list[1];
                default:
                    return string.Join(", ", list.Take(list.Count - 1)) + (useSerialComma ? ", and " : " and ") + list[list.Count - 1];
            }
        }
    }
}

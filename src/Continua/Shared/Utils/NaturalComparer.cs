using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    /// <summary>
    ///     Class to allow comparing strings in a way which regards numbers as part of a
    ///     human-relevance.
    /// </summary>
    /// <remarks>
    ///     For example, the string A379-12 is smaller than A1200-12 because the number
    ///     379 is smaller than 1200.
    /// </remarks>
    public sealed class NaturalComparer : IComparer<string>, IDisposable
    {
        /// <summary>
        /// Caches the split form of every string seen, keyed by the original text, so repeated
        /// comparisons during a sort split each string only once. The cache is never trimmed while
        /// the comparer lives.
        /// </summary>
        private Dictionary<string, string[]> table;

        public NaturalComparer()
        {
            table = new Dictionary<string, string[]>();
        }

        public void Dispose()
        {
            table.Clear();
            table = null;
        }

        public int Compare(string x, string y)
        {
            // Null is treated as equal to anything, so nulls keep no defined place in a sorted
            // list.
            if (x == null || y == null || x == y)
            {
                return 0;
            }
            if (!table.TryGetValue(x, out var xParts))
            {
                // Spaces are dropped before splitting, and the capture group keeps the digit runs
                // as separate parts. For example "A379-12" becomes "A", "379", "-", "12", "".
                xParts = Regex.Split(x.Replace(" ", string.Empty), "([0-9]+)");
                table.Add(x, xParts);
            }

            if (!table.TryGetValue(y, out var yParts))
            {
                yParts = Regex.Split(y.Replace(" ", string.Empty), "([0-9]+)");
                table.Add(y, yParts);
            }
            for (var index = 0; index < xParts.Length && index < yParts.Length; ++index)
            {
                if (xParts[index] != yParts[index])
                {
                    // The first differing part decides the result. When both parts parse as int
                    // they compare as numbers, so 379 comes before 1200.
                    return PartCompare(xParts[index], yParts[index]);
                }
            }

            // When all shared parts match, the string with fewer parts is reported as smaller, as
            // in ordinary prefix ordering.
            if (yParts.Length > xParts.Length)
            {
                return -1;
            }
            return xParts.Length > yParts.Length ? 1 : 0;
        }

        private static int PartCompare(string left, string right)
        {
            // A digit run too long for int fails to parse and falls back to a culture-sensitive
            // string comparison.
            if (!int.TryParse(left, out var leftNumber))
            {
                return left.CompareTo(right);
            }
            if (!int.TryParse(right, out var rightNumber))
            {
                return left.CompareTo(right);
            }
            return leftNumber.CompareTo(rightNumber);
        }
    }
}

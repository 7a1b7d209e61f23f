namespace Continua.Shared.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
    ///     This class implements the "natural" comparison of strings.  In other words "Text2" comes before "Text10",
    ///     unlike string.Compare.
    ///     First, this class breaks all the strings to be compared into parts, then compares parts.  If both parts are
    ///     numeric, they are converted to numeric and compared.  If not, they are compared alphanumerically.
    ///     A table is kept of each string mapping to the parts broken down, so all strings are only
    ///     broken down once.
    /// </summary>
    public class NaturalComparer : IComparer<string>, IDisposable
    {
        // Table of all strings to their broken down parts.
        private Dictionary<string, string[]> table;

        /// <summary>
        ///     Constructs a default instance of this class.
        /// </summary>
        public NaturalComparer()
        {
            // Each distinct string is split once and kept here until Dispose, so the table grows
            // with every new string compared.
            this.table = new Dictionary<string, string[]>();
        }

        /// <summary>
        ///     Disposes this object
        /// </summary>
        public void Dispose()
        {
            // After Dispose the table is null, so this instance must not be used to compare again.
            this.table.Clear();
            this.table = null;
        }

        /// <summary>
        ///     Compares two strings.  First checks to see if they are equal.  Then breaks both strings down and compares part
        ///     by part.  If both parts are numeric, they are converted to numeric and compared, else they are compared as
        ///     strings
        ///     via the normal compareTo function.
        /// </summary>
        /// <param name="x">The first string to compare</param>
        /// <param name="y">The second string to compare</param>
        /// <returns>0  =  strings are equal; &lt;0  =  x comes first; &gt;0  =  y comes first</returns>
        public int Compare(string x, string y)
        {
            // Identical strings return 0 before any splitting or caching.
            if (x == null || y == null || x == y)
            {
                return 0;
            }

            string[] xdata;
            string[] ydata;

            if (!this.table.TryGetValue(x, out xdata))
            {
                // Spaces are dropped first. The capturing group keeps the digit runs in the
                // result, so "Text10" splits into "Text", "10" and a trailing "".
                xdata = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
                this.table.Add(x, xdata);
            }

            if (!this.table.TryGetValue(y, out ydata))
            {
                ydata = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
                this.table.Add(y, ydata);
            }

            // Parts are compared pairwise up to the shorter list, and the first pair that differs
            // decides the order.
            for (var partIndex = 0; partIndex < xdata.Length && partIndex < ydata.Length; partIndex++)
            {
                if (xdata[partIndex] != ydata[partIndex])
                {
                    return PartCompare(xdata[partIndex], ydata[partIndex]);
                }
            }

            if (ydata.Length > xdata.Length)
            {
                return -1;
            }

            if (xdata.Length > ydata.Length)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Both parts must parse as int to be compared by value, so "2" sorts before "10". A digit
        /// run too large for int falls back to a culture-sensitive string compare.
        /// </summary>
        private static int PartCompare(string left, string right)
        {
            int x, y;
            if (!int.TryParse(left, out x))
            {
                return left.CompareTo(right);
            }

            if (!int.TryParse(right, out y))
            {
                return left.CompareTo(right);
            }

            return x.CompareTo(y);
        }
    }
}

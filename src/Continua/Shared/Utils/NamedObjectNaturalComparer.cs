using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
	public sealed class NamedObjectNaturalComparer : IComparer<INamedObject>, IDisposable
	{
		/// <summary>
		/// The cache holds split parts per name and grows with each distinct name compared. After
		/// Dispose it is null and Compare cannot be used.
		/// </summary>
		private Dictionary<string, string[]> table;

		public NamedObjectNaturalComparer()
		{
			table = new Dictionary<string, string[]>();
		}

		public void Dispose()
		{
			table.Clear();
			table = null;
		}

		public int Compare(INamedObject x, INamedObject y)
		{
			// A null name compares equal to anything.
			if (x.Name == null || y.Name == null || x.Name == y.Name) return 0;

			string[] s1, s2;

			if (!table.TryGetValue(x.Name, out s1))
			{
				// Spaces are dropped first. The capturing group keeps digit runs as their own
				// elements, e.g. "item10" gives "item", "10", "".
				s1 = Regex.Split(x.Name.Replace(" ", ""), "([0-9]+)");
				table.Add(x.Name, s1);
			}

			if (!table.TryGetValue(y.Name, out s2))
			{
				s2 = Regex.Split(y.Name.Replace(" ", ""), "([0-9]+)");
				table.Add(y.Name, s2);
			}

			for (int i = 0; i < s1.Length && i < s2.Length; i++)
			{
				if (s1[i] != s2[i])
				{
					// The first differing part decides the order.
					return PartCompare(s1[i], s2[i]);
				}
			}

			// If one string is a prefix of the other, the shorter one comes first
			if (s2.Length > s1.Length)
			{
				return -1;
			}

			if (s2.Length < s1.Length)
			{
				return 1;
			}

			return 0;
		}

		private static int PartCompare(string left, string right)
		{
			int x, y;
			// try to compare two partitions as numbers
			if (!int.TryParse(left, out x))
			{
				return left.CompareTo(right); // left is not a number, so compare them as strings
			}

			// Digit runs beyond int range fail to parse and fall back to ordinal-free string
			// comparison.
			if (!int.TryParse(right, out y))
			{
				return left.CompareTo(right); // but we couldn't compare both as numbers, so compare them as a string
			}

			return x.CompareTo(y); //compare two numbers, return their order
		}
	}
}

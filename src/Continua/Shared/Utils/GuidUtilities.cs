using Continua.Shared.Extensions;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Continua.Shared.Utils
{
	public class GuidUtilities
	{
		/// <summary>
		/// Converts a string to a GUID by hashing it
		/// </summary>
		/// <param name="value">string input to convert</param>
		/// <returns>guid version of input string</returns>
		public static Guid StringToGUID(string value)
		{
			// The same text always gives the same GUID, because the 16 MD5 bytes are used
			// directly. Encoding.Default depends on the system code page, so the result can differ
			// between machines for non-ASCII text.
			return new Guid(MD5.Create().ComputeHash(Encoding.Default.GetBytes(value)));
		}
	}
}

using Newtonsoft.Json;

namespace Continua.Shared.Utils
{
	public class JsonUtils
	{
		/// <summary>
		/// Escapes a byte stream according to the standard JSON escaping rules with the exception of not
		//	adding the quote marks to the beginning and the end of the string or not token replacing. 
		// Useful when you need to escape a string contents to be injected into json. 
		/// </summary>
		/// <param name="value"></param>
		/// <returns>The escaped version of the string</returns>
		public static string EscapeValue(string value)
		{
			if (value == null)
				return null;
			var escapedString = JsonConvert.ToString(value);
			if (escapedString == null)
				return null;

			var len = escapedString.Length;
			// Strips the surrounding quotes that JsonConvert.ToString adds, so a"b gives a\"b.
			if (len > 1)
				escapedString = escapedString.Substring(1, len - 2);
			return escapedString;
		}
	}
}

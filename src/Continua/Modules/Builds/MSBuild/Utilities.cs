using System;
using System.Globalization;

namespace Continua.Modules.Builds.MSBuild
{
	/// <summary>
	/// Static utility class.
	/// </summary>
	internal static class Utilities
	{
		internal static string FormatTimeStamp(DateTime time)
		{
			return time.ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture);
		}

		internal static string FormatTimeSpan(TimeSpan time)
		{
			// Show the fraction of a second as two digits
			string milliSeconds = time.Milliseconds.ToString("000");
			// Milliseconds are padded to three digits, then cut to two: 457 ms gives "45", 5 ms
			// gives "00".
			if (milliSeconds.Length > 2)
			{
				milliSeconds = milliSeconds.Substring(0, 2);
			}

			return String.Format("{0:00}:{1:00}:{2:00}.{3}", (int)time.TotalHours, time.Minutes, time.Seconds, milliSeconds);
		}
	}
}

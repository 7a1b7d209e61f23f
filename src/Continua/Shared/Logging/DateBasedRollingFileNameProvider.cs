/*
 * Builds log file names by putting the local date, as yyyyMMdd, into a format string, either for
 * today or for a given number of days back.
 */
namespace Continua.Shared.Logging {
	public class DateBasedRollingFileNameProvider : IRollingFileNameProvider {
		private readonly string _fileNameFormat;

		public DateBasedRollingFileNameProvider(string fileNameFormat) {
			_fileNameFormat = fileNameFormat;
		}

		/// <summary>
		/// Subclasses can override this to supply a fixed date.
		/// </summary>
		protected virtual System.DateTime GetCurrentDate() {
			return System.DateTime.Now.Date;
		}

		public string GetCurrent() {
			return string.Format(_fileNameFormat, GetCurrentDate().ToString("yyyyMMdd"));
		}

		public string GetPrevious(int skip) {
			// A skip of 0 gives the same name as GetCurrent, and a skip of 2 gives the name from
			// two days back.
			System.DateTime date = GetCurrentDate().AddDays(-1 * skip);
			return string.Format(_fileNameFormat, date.ToString("yyyyMMdd"));
		}
	}
}

namespace Continua.Shared.Logging {
	/// <summary>
	/// Older files are found through GetPrevious, so an implementation must build earlier names in
	/// exactly the same way as GetCurrent.
	/// </summary>
	public interface IRollingFileNameProvider {
		/// <summary>
		/// Provides the file name for current period (day, hour, etc.)
		/// </summary>
		/// <returns>File name for current logging operation. Must not be null or empty</returns>
		string GetCurrent();

		/// <summary>
		/// Provides the file name for previous period (yesterday, last hour, etc.)
		/// </summary>
		/// <param name="skip">Skips n periods before and return the result. E.g. two days before, three days before etc.</param>
		/// <returns>File name for logging operation. Depending on the implementation, this might return null or empty file name.</returns>
		string GetPrevious(int skip);
	}
}

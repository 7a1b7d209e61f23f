namespace Continua.Common.Stepping {

	/// <summary>
	/// Unknown is 0, so a new or unset result reads as Unknown.
	/// </summary>
	public enum ActionResult {

		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Success
		/// </summary>
		Success = 1,

		/// <summary>
		/// Failure
		/// </summary>
		Failure = 2,

		/// <summary>
		/// Skipped
		/// </summary>
		Skipped = 3

    }

}

namespace Continua.Stepping
{
	/// <summary>
	/// Result of the SteppingEngine
	/// </summary>
	public struct SteppingResult
	{
		/// <summary>
		/// Assigning default first sets every auto-property's backing field, which a struct
		/// constructor needs before it may call the property setters.
		/// </summary>
		public SteppingResult(bool success, bool stopped, bool hasWarnings, bool breakRequested, bool breakIterationOnly)
		{
			// Note the argument order: hasWarnings comes before the break flags, unlike in the
			// property list.
			this = default(SteppingResult);
			Success = success;
			Stopped = stopped;
			HasWarnings = hasWarnings;
			BreakRequested = breakRequested;
			BreakIterationOnly = breakIterationOnly;
		}

        /// <summary>
        /// Did the script execution execute successfully.
        /// </summary>
        public bool Success { get; set; }

		/// <summary>
		/// Did the script execution get stopped before it was finished.
		/// </summary>
		public bool Stopped { get; set; }

		/// <summary>
		/// Did the script execution complete with a warning state.
		/// </summary>
		public bool HasWarnings { get; set; }

		/// <summary>
		/// Whether or not a child step has requested for execution to break.
		/// </summary>
		public bool BreakRequested { get; set; }
		
		/// <summary>
		/// Specifies that a child step which requested that execution should break only breaks the current iteration and will then be able to continue execution.
		/// </summary>
		public bool BreakIterationOnly { get; set; }
	}
}

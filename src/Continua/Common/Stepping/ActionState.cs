namespace Continua.Common.Stepping {

	/// <summary>
	/// Moves only forward, Pending to Executing to Executed.
	/// </summary>
	public enum ActionState {

		/// <summary>
		/// Pending
		/// </summary>
		Pending = 0, 

		/// <summary>
		/// Executing
		/// </summary>
		Executing = 1, 

		/// <summary>
		/// Executed
		/// </summary>
		Executed = 2,

    }

}

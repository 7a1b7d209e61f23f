namespace Continua.Modules.Builds
{
	/// <summary>
	/// Represents a Build status message.
	/// </summary>
	public class BuildStatusMessage
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatusMessage"/> class.
		/// </summary>
		/// <param name="buildId">Build Identifier.</param>
		/// <param name="newState">The new state of the Build.</param>
		/// <param name="message">The Message.</param>
		/// <param name="category">The category.</param>
		/// <param name="forceStateChange">if set to <c>true</c> [force state change].</param>
		/// <param name="updateStatusHistory">if set to <c>true</c> [update status history].</param>
		public BuildStatusMessage(int buildId, Common.BuildState newState, string message, string category = null, bool forceStateChange = false, bool updateStatusHistory = true)
		{
			// The values are only stored here. No check is made, so a null message and a null
			// category both pass through unchanged.
			BuildId = buildId;
			NewState = newState;
			Message = message;
			Category = category;
			// Forcing the state change and updating the history are separate switches. With the
			// defaults the history is updated and the change is not forced.
			ForceStateChange = forceStateChange;
			UpdateStatusHistory = updateStatusHistory;
		}

		/// <summary>
		/// Gets or sets the build identifier.
		/// </summary>
		/// <value>
		/// The build identifier.
		/// </value>
		public int BuildId { get; set; }

		/// <summary>
		/// Gets or sets the state of the new.
		/// </summary>
		/// <value>
		/// The state of the new.
		/// </value>
		public Common.BuildState NewState { get; set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>
		/// The message.
		/// </value>
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets the category.
		/// </summary>
		/// <value>
		/// The category.
		/// </value>
		public string Category { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [force state change].
		/// </summary>
		/// <value>
		///   <c>true</c> if [force state change]; otherwise, <c>false</c>.
		/// </value>
		public bool ForceStateChange { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [update status history].
		/// </summary>
		/// <value>
		///   <c>true</c> if [update status history]; otherwise, <c>false</c>.
		/// </value>
		public bool UpdateStatusHistory { get; set; }
	}
}

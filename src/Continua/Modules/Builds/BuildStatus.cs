namespace Continua.Modules.Builds
{
	using System.Linq;

	/// <summary>
	/// Represents the status of a build at a given time.
	/// </summary>
	public class BuildStatus
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatus"/> class.
		/// </summary>
		public BuildStatus() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatus"/> class.
		/// </summary>
		/// <param name="buildId">Build Identifier.</param>
		/// <param name="state">Build state.</param>
		/// <param name="message">Status message.</param>
		public BuildStatus(int buildId, Common.BuildState state, string message) : this(buildId, state)
		{
			// Only the message is set here; the state, the date from UtcNow and the build
			// identifier come through the chained constructors.
			Message = message;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatus"/> class.
		/// </summary>
		/// <param name="buildId">Build Identifier</param>
		/// <param name="state">Build state.</param>
		/// <param name="date">Status date.</param>
		/// <param name="message">Status message.</param>
		public BuildStatus(int buildId, Common.BuildState state, System.DateTime date, string message) : this(buildId, state, date)
		{
			// The caller supplies the date, so the value is kept as given and not replaced with
			// the current UTC time.
			Message = message;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatus"/> class.
		/// </summary>
		/// <param name="buildId">The build identifier.</param>
		/// <param name="state">The state.</param>
		public BuildStatus(int buildId, Common.BuildState state) : this(buildId, state, System.DateTime.UtcNow) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildStatus"/> class.
		/// </summary>
		/// <param name="buildId">Build Identifier.</param>
		/// <param name="state">Build state.</param>
		/// <param name="date">Status date.</param>
		public BuildStatus(int buildId, Common.BuildState state, System.DateTime date) : this()
		{
			// Every constructor that takes a build identifier ends here, so this is the one place
			// where state, date and build are assigned together.
			State = state;
			Date = date;
			BuildId = buildId;
		}

		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		/// <value>
		/// The unique identifier.
		/// </value>
		public virtual System.Guid Id { get; protected internal set; }

		/// <summary>
		/// Gets or sets the build identifier.
		/// </summary>
		/// <value>
		/// The build identifier.
		/// </value>
		[System.ComponentModel.DataAnnotations.Range(0, int.MaxValue)]
		public virtual int BuildId { get; protected set; }

		/// <summary>
		/// Gets or sets the state.
		/// </summary>
		/// <value>
		/// The state.
		/// </value>
		public virtual Common.BuildState State { get; protected set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>
		/// The message.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
		[System.ComponentModel.DataAnnotations.StringLength(10240)]
		public virtual string Message { get; set; }

		/// <summary>
		/// Gets the date.
		/// </summary>
		/// <value>
		/// The date.
		/// </value>
		public virtual System.DateTime Date { get; protected set; }

		/// <summary>
		/// Gets an query filtered to include only builds with a finished state.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <returns>Query filtered to include only finished builds.</returns>
		public static System.Linq.IQueryable<Build> IsFinishedStateQuery(System.Linq.IQueryable<Build> query)
		{
			// Finished means any terminal state: Cancelled, Failed, Incomplete, Success or
			// Warning. States outside this list, such as NotStarted, are left out of the results.
			// A new terminal state has to be added here, or builds in that state will never count
			// as finished.
			return query.Where(x =>
				x.State == Common.BuildState.BuildStoppedByUser ||
				x.State == Common.BuildState.BuildFailed ||
				x.State == Common.BuildState.Incomplete ||
				x.State == Common.BuildState.BuildCompleted ||
				x.State == Common.BuildState.Warning);
		}

		/// <summary>
		/// Gets an query filtered to include only builds with a successful state.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <returns>Query filtered to include only successful builds.</returns>
		public static System.Linq.IQueryable<Build> IsSuccessfulStateQuery(System.Linq.IQueryable<Build> query)
		{
			// Warning counts as successful along with Success. This list has to stay a subset of
			// the finished states above.
			return query.Where(x =>
				x.State == Common.BuildState.BuildCompleted || x.State == Common.BuildState.Warning);
		}
	}
}

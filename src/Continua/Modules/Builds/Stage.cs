namespace Continua.Modules.Builds
{
	using Continua.Modules.Builds.Agents;
	using Continua.Modules.Builds.Common;
	using Continua.Modules.Builds.Metrics;
	using Continua.Shared.Expressions;
	using System.Collections.Generic;
	using System;

	/// <summary>
	/// Build stage
	/// </summary>
	public class Stage
	{
		/// <summary>
		/// Empty Stage constructor.
		/// </summary>
		protected Stage()
		{
			// Requirements starts out null, not empty, so readers have to handle null. Metrics
			// always starts as an empty list, so a new stage has zero totals.
			Requirements = null;
			Metrics = new List<MetricTotal>();
		}

		/// <summary>
		/// Stage constructor.
		/// </summary>
		/// <param name="build">Build.</param>
		/// <param name="stageDefinition">Stage definition</param>
		public Stage(Build build, StageDefinition stageDefinition) : this()
		{
			// stageDefinition must not be null, because its Name is read to name the stage. The
			// name is taken once and does not follow later changes to the definition.
			Build = build;
			StageDefinition = stageDefinition;
			Name = stageDefinition.Name;
			// Every stage created from a definition begins in NotStarted, whatever the state of
			// the build.
			State = BuildState.StageNotRun;
		}

		/// <summary>
		/// Stage constructor.
		/// </summary>
		/// <param name="build">Build.</param>
		/// <param name="stageDefinition">Stage Definition</param>
		/// <param name="previousStage">Previous stage in the build pipeline.</param>
		public Stage(Build build, StageDefinition stageDefinition, Stage previousStage) :
			this(build, stageDefinition)
		{
			// Linking both ways keeps Previous and Next consistent, so IsFirst and IsLast agree
			// along the chain. If previousStage already had a Next, that link is overwritten.
			Previous = previousStage;
			// A null previous stage makes this stage the first in the pipeline.
			if (Previous != null)
				Previous.Next = this;
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public virtual Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^(?:\w|\w[\w \{\-\}\.\(\)\:]*[\w\{\-\}\.\(\)\:]+)$", ErrorMessage = "Stage Name  must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
		[System.ComponentModel.DataAnnotations.StringLength(128)]
		public virtual string Name { get; protected set; }

		/// <summary>
		/// Gets or sets the started.
		/// </summary>
		/// <value>
		/// The started.
		/// </value>
		public virtual DateTime? Started { get; set; }

		/// <summary>
		/// Gets or sets the finished.
		/// </summary>
		/// <value>
		/// The finished.
		/// </value>
		public virtual DateTime? Finished { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance has warnings.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance has warnings; otherwise, <c>false</c>.
		/// </value>
		public virtual bool HasWarnings { get; set; }

		/// <summary>
		/// Gets or sets the build.
		/// </summary>
		/// <value>
		/// The build.
		/// </value>
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = false)]
		public virtual Build Build { get; set; }

		/// <summary>
		/// Gets or sets the stage definition.
		/// </summary>
		/// <value>
		/// The stage definition.
		/// </value>
		public virtual StageDefinition StageDefinition { get; set; }

		/// <summary>
		/// Gets or sets the metrics.
		/// </summary>
		/// <value>
		/// The metrics.
		/// </value>
		public virtual IList<MetricTotal> Metrics { get; set; }

		/// <summary>
		/// Gets or sets the promoted by.
		/// </summary>
		/// <value>
		/// The promoted by.
		/// </value>
		public virtual Core.Entities.User PromotedBy { get; set; }

		/// <summary>
		/// Gets a value indicating whether this instance is first.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is first; otherwise, <c>false</c>.
		/// </value>
		public virtual bool IsFirst => Previous == null;

		/// <summary>
		/// Gets or sets the previous.
		/// </summary>
		/// <value>
		/// The previous.
		/// </value>
		public virtual Stage Previous { get; set; }

		/// <summary>
		/// Gets or sets the next.
		/// </summary>
		/// <value>
		/// The next.
		/// </value>
		public virtual Stage Next { get; set; }

		/// <summary>
		/// Gets a value indicating whether this instance is last.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is last; otherwise, <c>false</c>.
		/// </value>
		public virtual bool IsLast => Next == null;

		/// <summary>
		/// Gets or sets the state.
		/// </summary>
		/// <value>
		/// The state.
		/// </value>
		public virtual BuildState State { get; set; }

		/// <summary>
		/// Gets or sets the duration of the previous.
		/// </summary>
		/// <value>
		/// The duration of the previous.
		/// </value>
		public virtual TimeSpan? PreviousDuration { get; set; }

		/// <summary>
		/// Gets or sets the reserved agent.
		/// </summary>
		/// <value>
		/// The reserved agent.
		/// </value>
		public virtual RegisteredAgent ReservedAgent
		{
			// The agent is kept in a backing field so that the setter can update AgentName at the
			// same time.
			get => _agent;
			set
			{
				// The cast to object makes this a reference check that ignores any overloaded
				// equality on RegisteredAgent. Assigning null clears the agent but keeps
				// AgentName, so the last reserved host stays on record.
				if ((object)value != null)
					AgentName = value.Hostname;

				// AgentName is written before the field, so it already holds the hostname when the
				// new agent is stored.
				_agent = value;
			}
		}
		/// <summary>
		/// Only the ReservedAgent property reads or writes this field.
		/// </summary>
		private RegisteredAgent _agent;

		/// <summary>
		/// Gets or sets the name of the agent.
		/// </summary>
		/// <value>
		/// The name of the agent.
		/// </value>
		[System.ComponentModel.DataAnnotations.StringLength(256)]
		public virtual string AgentName { get; set; }

		/// <summary>
		/// Gets or sets the requirements.
		/// </summary>
		/// <value>
		/// The requirements.
		/// </value>
		public virtual List<Expression> Requirements { get; set; }

		/// <summary>
		/// Gets or sets the re-queued count.
		/// </summary>
		/// <value>
		/// The re-queued count.
		/// </value>
		public virtual int RequeueCount { get; set; }

		/// <summary>
		/// Gets or sets the re-queued by.
		/// </summary>
		/// <value>
		/// The re-queued by.
		/// </value>
		public virtual Core.Entities.User RequeuedBy { get; set; }

		/// <summary>
		/// Gets or sets the workspace changes message.
		/// </summary>
		/// <value>
		/// The workspace changes message.
		/// </value>
		public virtual string WorkspaceChangesMessage { get; set; }
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Triggers
{
	/// <summary>
	/// Represents a build trigger.
	/// </summary>
	public class Trigger : Entity<Trigger>
	{
		private Dictionary<Guid, String> _repoBranches;

		/// <summary>
		/// Creates a new instance of the Trigger class.
		/// </summary>
		public Trigger()
		{
			this.Enabled = true;
			this.TriggerVariables = new List<TriggerVariable>();
			this.TriggerConditions = new List<Expression>();
			this.Data = new TriggerData();
			this._repoBranches = new Dictionary<Guid, String>();
		}

		/// <summary>
		/// Creates a new instance of the Trigger class.
		/// </summary>
		/// <param name="configuration">Configuration that the trigger is created in.</param>
		/// <param name="name">Name of the trigger.</param>
		/// <param name="plugIn">Trigger plug-in.</param>
		/// <param name="repoBranches">RepoID to Branch.</param>
		public Trigger(Configuration configuration, String name, TriggerPlugIn plugIn, Dictionary<String, String> repoBranches = null) : this()
		{
			this.PlugIn = plugIn;
			this.Name = name;
			this.Configuration = configuration;

			// With no map given, the dictionary stays empty. Each key must parse as a Guid,
			// otherwise the Guid constructor throws; a duplicate key makes Add throw.
			if(repoBranches != null)
			{
				foreach(var repoMap in repoBranches)
				{
					this._repoBranches.Add(new Guid(repoMap.Key), repoMap.Value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ID of the trigger to clone.
		/// </summary>
		public virtual Guid CloneId { get; set; }

		/// <summary>
		/// Gets or sets the trigger data.
		/// </summary>
		[Required]
		public virtual TriggerData Data { get; set; }

		/// <summary>
		/// Gets the way this trigger should be associated with changesets, if it supports changeset entry.
		/// </summary>
		public virtual BuildChangesetAssociationOptions ChangesetAssociation
		{
			get
			{
				if(PlugIn == null)
				{
					return BuildChangesetAssociationOptions.None;
				}

				return PlugIn.ChangesetAssociation;
			}
		}

		/// <summary>
		/// Gets the configuration this trigger is in.
		/// </summary>
		[Required]
		public virtual Configuration Configuration { get; protected set; }

		/// <summary>
		/// Gets or sets whether to force checking changeset source on the next trigger check.
		/// </summary>
		public virtual Boolean ForceRepositoryCheck { get; set; }

		/// <summary>
		/// Gets or sets how to accumulate changesets between repository checks (if a trigger supports this functionality)
		/// </summary>
		public virtual TrueFalseDefault AccumulateChangesets { get; set; }

		/// <summary>
		/// Gets or sets whether to override the branch mappings on the repositories.
		/// </summary>
		public virtual bool OverrideRepositoryBranchMappings { get; set; }

		/// <summary>
		/// Gets and sets the name of the trigger.
		/// </summary>
		[Required]
		[StringLength(128)]
		public virtual String Name { get; set; }

		/// <summary>
		/// Gets and sets the description of the trigger.
		/// </summary>
		[StringLength(1024)]
		public virtual String Description { get; set; }

		/// <summary>
		/// Gets the time that the trigger last triggered its configuration.
		/// </summary>
		public virtual DateTime? LastTriggered
		{
			get
			{
				return this.Data.LastTriggered;
			}
			set
			{
				this.Data.LastTriggered = value;
			}
		}

		/// <summary>
		/// Gets the time that the trigger last executed for evaluation.
		/// </summary>
		public virtual DateTime? LastExecuted
		{
			get
			{
				return this.Data.LastExecuted;
			}
			set
			{
				this.Data.LastExecuted = value;
			}
		}

		/// <summary>
		/// Gets the time that the trigger was last modified.
		/// </summary>
		public virtual DateTime LastModified
		{
			get
			{
				return this.Data.LastModified;
			}
			set
			{
				this.Data.LastModified = value;
			}
		}

		/// <summary>
		/// Gets whether the trigger has triggered a configuration since it was first created or last modified.
		/// </summary>
		public virtual bool TriggeredSinceModification
		{
			get
			{
				return this.Data.TriggeredSinceModification;
			}
			set
			{
				this.Data.TriggeredSinceModification = value;
			}
		}

		/// <summary>
		/// Gets whether the trigger is active and ready to be run.
		/// </summary>
		public virtual Boolean Enabled { get; set; }

		/// <summary>
		/// Gets the plug-in associated with this trigger instance.
		/// </summary>
		public virtual TriggerPlugIn PlugIn
		{
			get
			{
				return this.Data.PlugIn;
			}
			set
			{
				this.Data.PlugIn = value;
			}
		}

		/// <summary>
		/// Gets a list of all variables defined for this trigger.
		/// </summary>
		public virtual IList<TriggerVariable> TriggerVariables { get; set; }

		/// <summary>
		/// Gets a list of all conditions defined for this trigger.
		/// </summary>
		public virtual IList<Expression> TriggerConditions { get; set; }

		/// <summary>
		/// Gets how high a priority the trigger has over other builds on the same configuration.
		/// Builds trigger sequentially, so this only comes into play when multiple builds of the
		/// same configuration are queued in a short time frame.
		/// </summary>
		public virtual BuildPriority Priority { get; set; }

		/// <summary>
		/// Gets a stored value for the repo and branch.
		/// </summary>
		[StringLength(10240)]
		public virtual String RepoBranchesStored
		{
			get
			{
				// The stored form is always JSON, even when the value was loaded in the line-based
				// form, so the next save rewrites it as JSON.
				return this._repoBranches.ToJson();

			}
			set
			{
				// Clearing first means a null or empty value leaves no mappings at all.
				this._repoBranches.Clear();

				if(String.IsNullOrEmpty(value))
				{
					return;
				}

				//value could have either a json value or it could have 'repo1=branch1\nrepo2=branch2'
				if(!value.StartsWith("{"))
				{
					Log.Write.Warning("Trigger", "Unable to deserialise trigger repository branches. Trying old format.");
					try
					{
						var mappings = value.Split(new Char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
						foreach(var m in mappings)
						{
							var split = m.Split(new Char[] { '=' });
							// A line without '=' or with an invalid Guid throws. The catch below
							// stops parsing there, so only the mappings before the bad line are
							// kept.
							var id = new Guid(split[0]);

							// When a repository Id repeats, the first mapping wins.
							if(!this._repoBranches.ContainsKey(id))
							{
								this._repoBranches.Add(id, split[1]);
							}
						}
					}
					catch
					{
						//do nothing
					}
				}
				else
				{
					// The deserialised dictionary replaces the field as a whole. A reference taken
					// earlier from RepoBranches then points to the old, cleared instance.
					var jsonBranches = value.FromJson<Dictionary<Guid, String>>();
					if(this._repoBranches != null)
					{
						this._repoBranches = jsonBranches;
					}
				}
			}
		}

		/// <summary>
		/// Gets a dictionary mapping repository IDs to branches.
		/// </summary>
		public virtual Dictionary<Guid, String> RepoBranches
		{
			get
			{
				return this._repoBranches;
			}
		}

		/// <summary>
		/// Executes this trigger.
		/// </summary>
		/// <remarks>Should be overwritten by derived classes.</remarks>
		/// <returns>True if the build needs to be triggered, false otherwise.</returns>
		public virtual bool Execute()
		{
			// The trigger entity is never evaluated directly; evaluation runs through TriggerInfo,
			// as the checker does.
			throw new NotImplementedException("Execute should only be called on triggerinfo");
		}

		/// <summary>
		/// Handles an inter-module message sent to the trigger, it calls through to the plugin
		/// </summary>
		/// <param name="message">Message to handle.</param>
		/// <param name="context">Statistics about the message.</param>
		public virtual void HandleMessage(IMessage message, ITriggerMessageContext context)
		{
			try
			{
				// Plug-ins that do not handle messages ignore them silently.
				var handler = this.PlugIn as ITriggerMessageHandler;
				if(handler == null)
				{
					return;
				}

				var messageType = message.GetType();
				// Matching is on the exact runtime type, so a subclass of a handled message type
				// is not passed on.
				if(handler.HandledMessageTypes.Contains(messageType))
				{
					handler.HandleMessage(message, context);
				}
			}
			catch(Exception ex)
			{
				// Errors are logged and swallowed, so one failing plug-in does not stop message
				// delivery. The context must not be null, or this line throws as well.
				Log.Write.Error("Trigger", "An error occurred while handling a message for repository trigger " + context.TriggerDescriptionWithConfigLink + ": " + ex.ToDetailedString());
			}
		}

		/// <summary>
		/// Gets a string representation of this trigger.
		/// </summary>
		/// <returns>A string representation of this trigger.</returns>
		public override String ToString()
		{
			return "Trigger: " + Name;
		}

		/// <summary>
		/// Gets the quiet period for the trigger.
		/// </summary>
		public virtual String QuietPeriod
		{
			get
			{
				var quietRepoTrigger = this.PlugIn as RepositoryTriggerPlugIn;
				if(quietRepoTrigger == null)
				{
					// Non-repository triggers report a quiet period of "0", an end time of the
					// minimum UTC date and no unit, so they never wait.
					return "0";
				}

				return quietRepoTrigger.QuietPeriod;
			}
		}

		/// <summary>
		/// Gets quiet period end time for the trigger.
		/// </summary>
		public virtual DateTime QuietPeriodEndTime
		{
			get
			{
				var quietRepoTrigger = this.PlugIn as RepositoryTriggerPlugIn;
				if(quietRepoTrigger == null)
				{
					return Constants.MinDateTimeUtc;
				}

				return quietRepoTrigger.QuietPeriodEndTime;
			}
		}

		/// <summary>
		/// Gets the quiet period units.
		/// </summary>
		public virtual QuietPeriodUnits? QuietPeriodUnit
		{
			get
			{
				var quietRepoTrigger = this.PlugIn as RepositoryTriggerPlugIn;
				if(quietRepoTrigger == null)
				{
					return null;
				}

				return quietRepoTrigger.QuietPeriodUnit;
			}
		}


		/// <summary>
		/// Makes a copy of the trigger.
		/// </summary>
		/// <param name="config">The configuration to change the trigger to.</param>
		/// <returns>A copy of the trigger</returns>
		/// <remarks>This makes a new instance (including copying the plugin) because we never want the hibernate information to be copied.</remarks>
		public virtual Trigger Copy(Configuration config)
		{
			// The plug-in is deep-cloned so that the copy shares no persisted state with the
			// source trigger.
			var newPlugIn = PlugInManager<TriggerPlugIn>.DeepClone(this.PlugIn);
			var newTrigger = new Trigger(config, this.Name, newPlugIn);
			// CloneId always points at the first trigger in a chain of copies: a copy of a copy
			// keeps the original Id.
			newTrigger.CloneId = this.CloneId == Guid.Empty ? Id : this.CloneId;
			newTrigger.Description = this.Description;
			// Run history is reset, so the copy counts as freshly modified and never triggered.
			newTrigger.LastTriggered = null;
			newTrigger.LastExecuted = null;
			newTrigger.LastModified = DateTime.UtcNow;
			newTrigger.TriggeredSinceModification = false;
			newTrigger.Enabled = this.Enabled;
			newTrigger.Priority = this.Priority;
			newTrigger.Archived = this.Archived;
			newTrigger.ForceRepositoryCheck = this.ForceRepositoryCheck;
			newTrigger.AccumulateChangesets = this.AccumulateChangesets;
			newTrigger.OverrideRepositoryBranchMappings = this.OverrideRepositoryBranchMappings;

			// The mappings are added one by one into the copy's own dictionary instead of sharing
			// this one.
			foreach(KeyValuePair<Guid, String> kvp in this.RepoBranches)
			{
				newTrigger.RepoBranches.Add(kvp.Key, kvp.Value);
			}

			foreach(var variable in this.TriggerVariables)
			{
				newTrigger.TriggerVariables.Add(variable.Copy());
			}

			foreach(var condition in this.TriggerConditions)
			{
				newTrigger.TriggerConditions.Add(condition.Copy());
			}

			return newTrigger;
		}

		/// <summary>
		/// Gets whether this trigger is using a repository or not.
		/// </summary>
		/// <param name="repository">The repository.</param>
		/// <returns>True if the trigger is using that repository, false if not.</returns>
		public virtual Boolean UsesRepository(Repository repository)
		{
			var repoTrigger = this.PlugIn as RepositoryTriggerPlugIn;
			// Only repository plug-ins can use a repository. The repository argument must not be
			// null.
			return repoTrigger != null && repoTrigger.RepositoryId == repository.Id;
		}
	}
}

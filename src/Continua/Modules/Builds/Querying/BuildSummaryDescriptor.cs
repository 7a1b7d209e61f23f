/*
 * Presents one build summary to query expressions as a set of named, typed sub-descriptors.
 * TryGetMember matches a name case-insensitively and builds a fresh numeric, text, date, boolean,
 * user or string-collection descriptor from the summary held since construction. GetMemberNames
 * returns the PascalCase names callers can offer for lookup. With no summary, lookups still
 * succeed and return fallback values, so callers can query an empty descriptor without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.Common;
using Continua.Shared.Descriptors;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Querying
{
	/// <summary>
	/// Descriptor for <see cref="BuildSummary">build summaries</see>.
	/// </summary>
	/// <seealso cref="IntegerValueDescriptor" />
	public class BuildSummaryDescriptor : IntegerValueDescriptor
	{
		/// <summary>
		/// May be null, so every member below must handle a null summary. Each one falls back to
		/// -1, 0, empty text, null dates or false.
		/// </summary>
		private readonly BuildSummary _buildSummary;

		/// <summary>
		/// Initialises a new instance of the <see cref="BuildSummaryDescriptor"/> class.
		/// </summary>
		public BuildSummaryDescriptor()
		{}

		/// <summary>
		/// Passes the summary's Id to the integer base value, or null when no summary is given, so
		/// the descriptor's own value and the "id" member can differ (null against -1).
		/// </summary>
		public BuildSummaryDescriptor(BuildSummary buildSummary) : base(buildSummary?.Id)
		{
			_buildSummary = buildSummary;
		}
		
		/// <summary>
		/// Attempts to convert the provided <paramref name="name"/> to a descriptor associated with a component of the descriptor.
		/// </summary>
		/// <param name="name">The name of the descriptor to return.</param>
		/// <param name="descriptor">
		/// When this method returns, contains the requested sub-descriptor if the operation succeeded, or a null reference if the operation failed.
		/// </param>
		/// <returns>A value indicating whether the member was successfully converted.</returns>
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;
			// Lowercasing makes "BuildNumber", "buildnumber" and "BUILDNUMBER" hit the same case,
			// which is how the PascalCase names from GetMemberNames resolve here; name must not be
			// null because ToLower is called on it.
			switch (name.ToLower())
			{
				case "id":
				{
					// -1 is the fallback when no summary is present, unlike the counters below
					// which fall back to 0.
					var id = _buildSummary?.Id ?? -1;
					descriptor = new NumericDescriptor(id) { Description = "A unique integer allocated automatically to this build" };
					return true;
				}
				case "artifactcount":
				{
					var artifactCount = _buildSummary?.ArtifactCount ?? 0;
					descriptor = new NumericDescriptor(artifactCount) { Description = "The number of artifacts registered with the build" };
					return true;
				}
				case "branches":
				{
					// Starts empty so a summary without branch data still yields a valid, empty
					// collection rather than null.
					var branches = Enumerable.Empty<string>();
					if (_buildSummary?.Branches != null)
					{
						// Branches is stored as JSON text and deserialised here on every lookup; a
						// list of two entries yields their two Branch names in list order.
						var branchesList = _buildSummary.Branches.FromJson<IList<BranchesForBuild>>();
						branches = branchesList.Select(b => b.Branch);
					}
					descriptor = new StringCollectionDescriptor(branches) { Description = "A collection of repository branch names associated with the build" };
					return true;
				}
				case "buildnumber":
				{
					var buildNumber = _buildSummary?.BuildNumber ?? 0;
					descriptor = new NumericDescriptor(buildNumber) { Description = "A zero-based auto-incremented integer allocated to the build " };
					return true;
				}
				case "state":
				{
					// The null-conditional covers the whole chain, so ToString is skipped and
					// empty text is used when there is no summary.
					var state = _buildSummary?.BuildState.ToString() ?? string.Empty;
					descriptor = new TextDescriptor(state) { Description = "A value indicating the current status of the build" };
					return true;
				}
				case "changesetcount":
				{
					var artifactCount = _buildSummary?.ChangesetCount ?? 0;
					descriptor = new NumericDescriptor(artifactCount) { Description = "The number of repository changesets associated with the build" };
					return true;
				}
				case "created":
				{
					descriptor = new DateTimeDescriptor(_buildSummary?.Created) { Description = "The date/time that the build was initiated" };
					return true;
				}
				case "finished":
				{
					descriptor = new DateTimeDescriptor(_buildSummary?.Finished) { Description = "The date/time that the build finished" };
					return true;
				}
				case "firsttagname":
				{
					var firstBuildTag = _buildSummary?.FirstTagName ?? string.Empty;
					descriptor = new TextDescriptor(firstBuildTag) { Description = "The name of the first user build tag associated with the build" };
					return true;
				}
				case "firsttagtype":
				{
					var firstBuildTagType = _buildSummary?.FirstTagType ?? string.Empty;
					descriptor = new TextDescriptor(firstBuildTagType);
					return true;
				}
				case "startedby":
				{
					// Falls back to a user named "Unknown User" both when there is no summary and
					// when its UserName is null or empty, even if first and last names are set.
					descriptor = _buildSummary != null && !string.IsNullOrEmpty(_buildSummary.UserName)
						? new BasicUserDescriptor(_buildSummary.UserName, _buildSummary.FirstName, _buildSummary.LastName)
						: new BasicUserDescriptor("Unknown User");
					// Set after the conditional so both branches get the same description.
					descriptor.Description = "A user who started the build";
					return true;
				}
				case "ispinned":
				{
					// Derived from whether a Pinned date exists; there is no separate pin flag, so
					// this stays consistent with the "pinned" member.
					var isPinned = _buildSummary?.Pinned.HasValue ?? false;
					descriptor = new BooleanDescriptor(isPinned) { Description = "True when the build has been pinned by a user" };
					return true;
				}
				case "pinned":
				{
					descriptor = new DateTimeDescriptor(_buildSummary?.Pinned) { Description = "The date/time when the build was pinned" };
					return true;
				}
				case "pinnedby":
				{
					// Prefers the loaded PinUser entity, including its email, over the flat
					// PinUserName fields on the summary.
					var user = _buildSummary?.PinUser;
					if (user != null)
					{
						descriptor = new UserDescriptor(user.UserName, null, user.FirstName, user.LastName, user.Email);
					}
					else
					{
						// Used only when PinUser is null; the flat fields supply name and email
						// instead.
						if (!string.IsNullOrEmpty(_buildSummary?.PinUserName))
						{
						    descriptor = new UserDescriptor(_buildSummary.PinUserName, null, _buildSummary.PinFirstName, _buildSummary.PinLastName, _buildSummary.PinEmail);
						}
						else
						{
							// Distinguishes a pinned build whose pinner is unknown ("Unknown
							// user") from a build that is not pinned or has no summary ("No-one").
							descriptor = new UserDescriptor((_buildSummary?.Pinned.HasValue??false) ? "Unknown user" : "No-one");
						}
					}
					descriptor.Description = "The user who pinned the build";
					return true;
				}
				case "pincomment":
				{
					var pinComment = _buildSummary?.PinComment ?? string.Empty;
					descriptor = new TextDescriptor(pinComment) { Description = "The contents of any pin comment" };
					return true;
				}
				case "started":
				{
					descriptor = new DateTimeDescriptor(_buildSummary?.Started) { Description = "The date/time when the first build stage started executing" };
					return true;
				}
				case "summarystate":
				{
					var state = _buildSummary?.SummaryState.ToString() ?? string.Empty;
					descriptor = new TextDescriptor(state) { Description = "A value summarising the current status of the build" };
					return true;
				}
				case "tagcount":
				{
					var tagCount = _buildSummary?.TotalTags ?? 0;
					descriptor = new NumericDescriptor(tagCount) { Description = "The number of user build tags (i.e. not changeset tags) associated with the build" };
					return true;
				}
				case "triggername":
				{
					var triggerName = _buildSummary?.TriggerName ?? string.Empty;
					descriptor = new TextDescriptor(triggerName) { Description = "The name of any trigger that started the build" };
					return true;
				}
				case "version":
				{
					var version = _buildSummary?.Version ?? string.Empty;
					descriptor = new TextDescriptor(version) { Description = "The build version" };
					return true;
				}
				case "haswarnings":
				{
					// False when there is no summary or Stages is null; otherwise true as soon as
					// one stage reports warnings, so an empty stage list also gives false.
					var hasWarnings = (_buildSummary?.Stages != null) && _buildSummary.Stages.Any(s => s.HasWarnings);
					descriptor = new BooleanDescriptor(hasWarnings) { Description = "True when a warning has been logged in any of the build stages" };
					return true;
				}
				case "hasfailedstages":
				{
					// Failure is judged by the stage State's IsFailure extension, not by a stored
					// flag; the same pattern with IsError and IsSuccess follows.
					var hasFailedStages = (_buildSummary?.Stages != null) && _buildSummary.Stages.Any(s => s.State.IsFailure());
					descriptor = new BooleanDescriptor(hasFailedStages) { Description = "True when any of the build stages has failed" };
					return true;
				}
				case "haserroredstages":
				{
					var hasErroredStages = (_buildSummary?.Stages != null) && _buildSummary.Stages.Any(s => s.State.IsError());
					descriptor = new BooleanDescriptor(hasErroredStages) { Description = "True when an error has been logged in any of the build stages" };
					return true;
				}
				case "hassuccessfulstages":
				{
					var hasSuccessfulStages = (_buildSummary?.Stages != null) && _buildSummary.Stages.Any(s => s.State.IsSuccess());
					descriptor = new BooleanDescriptor(hasSuccessfulStages) { Description = "True when any of the build stages has been successful" };
					return true;
				}
			}

			// Unknown names report failure with descriptor left null from the start of the method.
			return false;
		}

		/// <summary>
		/// Gets the names of all sub-descriptor components that <see cref="TryGetMember" /> will return.
		/// </summary>
		/// <returns>The names of all sub-descriptor components.</returns>
		public override IEnumerable<string> GetMemberNames()
		{
			// A new array is returned on each call; the PascalCase entries match the lowercased
			// cases above because TryGetMember lowercases its input.
			return
				new[]
				{
					"Id",
					"ArtifactCount",
					"Branches",
					"BuildNumber",
					"State",
					"ChangesetCount",
					"Created",
					"Finished",
					"FirstTagName",
					"StartedBy",
					"IsPinned",
					"Pinned",
					"PinnedBy",
					"PinComment",
					"Started",
					"SummaryState",
					"TagCount",
					"TriggerName",
					"Version",
					"HasWarnings",
					"HasFailedStages",
					"HasErroredStages",
					"HasSuccessfulStages"
				};
		}
	}
}

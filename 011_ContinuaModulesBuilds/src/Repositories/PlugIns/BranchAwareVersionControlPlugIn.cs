using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Continua.Shared.Extensibility.PlugIn;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Repositories.PlugIns {
	#region Using

	#endregion

	[Serializable]
	public abstract class BranchAwareVersionControlPlugIn : VersionControlPlugIn {
		#region Attributes

		/// <summary>
		/// Each property is shown only for the monitor types named in its VisibilityRule.
		/// </summary>
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.Equals, "ByPattern")]
		[PlugInProperty("Branches", "Branch Pattern", Description = "Regex describing the branches to monitor", Group = "Branches", Order = 804, IsRequired = true, Default = "feature-.*")]
		public virtual string BranchPattern { get; set; }

		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.Equals, "SingleBranch")]
		[PlugInProperty("Branches", "Branch Name", Description = "The name of the branch to monitor", Order = 802, Group = "Branches", IsRequired = true)]
		public virtual string Branch { get; set; }

		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.NotEquals, "ByPattern,AllBranches")]
		[PlugInProperty("Branches", "Default Branch", Description = "Branch to use when not performing a feature branch build", Order = 803, Group = "Branches", IsRequired = true)]
		public virtual string DefaultBranch { get; set; }

		[PlugInProperty("Branches", "Branches to Monitor", Group = "Branches", Order = 800, Type = PlugInPropertyType.Enum, Default = "AllBranches", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual BranchMonitorType BranchMonitorType { get; set; } = BranchMonitorType.AllBranches;

		#endregion

		public virtual string DefaultBranchDisplayName => DefaultBranch;

		#region Properties

		protected string WorkingDirectoryBranch {
			get {
				// Both AllBranches and ByPattern work from DefaultBranch.
				if (BranchMonitorType != BranchMonitorType.SingleBranch) // You are not monitoring one branch
					return DefaultBranch;
				return Branch;
			}
		}

		public virtual bool IgnoreBranches {
			get { return false; }
		}

		#endregion

		#region Filtering
		protected virtual IEnumerable<Changesets.Changeset> FilterChangesets(
				IEnumerable<Changesets.Changeset> changesets) {
			// A null or empty input is returned as is, not replaced by an empty list.
			if (changesets.IsNullOrEmpty() || IgnoreBranches) {
				// Nothing to do
				return changesets;
			}

			var matchedChangesets = new List<Changesets.Changeset>();

			var headRegexBuilder = string.Empty;

			switch (BranchMonitorType) {
				// If we want ot monitor all branches, then we just return changesets
				case BranchMonitorType.AllBranches:
					return changesets;
				// If we are monitoring my pattern, then set the headRegexBuilder to pattern
				case BranchMonitorType.ByPattern:
					headRegexBuilder = BranchPattern;
					break;
				// If we are monitoring a single branch, then set the headRegexBuilder to the named branch
				case BranchMonitorType.SingleBranch:
					// Branch is inserted unescaped, so regex characters in the name act as pattern
					// syntax. The anchors require the whole name to match.
					headRegexBuilder = $"^{Branch}$";
					break;
			}

			// A ByPattern monitor with a null BranchPattern would fail here, because Regex rejects
			// null.
			var branchPatternRegex = new Regex(headRegexBuilder, RegexOptions.IgnoreCase);

			foreach (var changeset in changesets) {
				var changesetMatched = CheckForBranchMatch(branchPatternRegex, changeset);
				if (changesetMatched) {
					matchedChangesets.Add(changeset);
				}
			}

			return matchedChangesets;
		}

		protected virtual bool CheckForBranchMatch(Regex branchPatternRegex, Changesets.Changeset changeset) {
			var branch = changeset.Branch;
			return branchPatternRegex.IsMatch(branch)
						 || string.Equals(DefaultBranch, branch, StringComparison.InvariantCultureIgnoreCase);
		}

		#endregion

		public virtual string GetWorkspaceIncludes(string branch, string includePattern) {
			return includePattern;
		}

		public virtual IEnumerable<string> GetWorkspaceExcludes(string branch, IEnumerable<string> excludePatterns) {
			// Returns null rather than an empty sequence, so callers must check for null.
			return null;
		}
	}
}

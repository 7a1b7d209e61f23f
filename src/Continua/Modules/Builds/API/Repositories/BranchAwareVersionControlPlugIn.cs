using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Info;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.API.Repositories {
	#region Using

	#endregion

	[Serializable]
	public abstract class BranchAwareVersionControlPlugIn : VersionControlPlugIn {
		#region Attributes

		/// <summary>
		/// Each property is shown only for the monitor types named in its VisibilityRule.
		/// </summary>
		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.EqualTo, "ByPattern")]
		[PlugInProperty("Branches", "Branch Pattern", Description = "Regex describing the branches to monitor", Group = "Branches", Order = 804, IsRequired = true, Default = "feature-.*")]
		public virtual string BranchPattern { get; set; }

		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.EqualTo, "SingleBranch")]
		[PlugInProperty("Branches", "Branch Name", Description = "The name of the branch to monitor", Order = 802, Group = "Branches", IsRequired = true)]
		public virtual string Branch { get; set; }

		[VisibilityRule("BranchMonitorType", PlugInRuleOperator.NotEqualTo, "ByPattern,AllBranches")]
		[PlugInProperty("Branches", "Default Branch", Description = "Branch to use when not performing a feature branch build", Order = 803, Group = "Branches", IsRequired = true)]
		public virtual string DefaultBranch { get; set; }

		[PlugInProperty("Branches", "Branches to Monitor", Group = "Branches", Order = 800, Type = PlugInPropertyType.Selection, Default = "AllBranches", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual BranchMonitorType BranchMonitorType { get; set; } = BranchMonitorType.AllBranches;

		public virtual bool CaseSensitiveBranchMatching { get; set; }

		public virtual bool HideInactiveBranches { get; set; }

		public virtual int MaximumBranchAgeInDays { get; set; }

		public virtual string ManualBranchFilter { get; set; }

		#endregion

		public virtual string DefaultBranchDisplayName => DefaultBranch;

		/// <summary>
		/// The branch pattern in the form other repositories' branches are matched against.
		/// </summary>
		public virtual string FullBranchPattern => BranchPattern;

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

		/// <summary>
		/// When true, deleting a branch makes a changeset, so open branches are read only when
		/// there are new changesets.
		/// </summary>
		public virtual bool ChangsetIsCreatedOnBranchDeletion {
			get { return true; }
		}

		/// <summary>
		/// The open branches keyed by path, or null when they have not changed since the last
		/// check.
		/// </summary>
		public virtual Dictionary<string, OpenBranchInfo> GetOpenBranchesIfChanged(IRepositoryExecutionContext context, string cacheFolder) {
			return null;
		}

		#endregion

		#region Filtering
		protected virtual IEnumerable<IChangeset> FilterChangesetsByBranchMonitorType(
				IEnumerable<IChangeset> changesets) {
			// A null or empty input is returned as is, not replaced by an empty list.
			if (changesets.IsNullOrEmpty() || IgnoreBranches) {
				// Nothing to do
				return changesets;
			}

			var matchedChangesets = new List<IChangeset>();

			// If we want ot monitor all branches, then we just return changesets
			if (BranchMonitorType == BranchMonitorType.AllBranches)
				return changesets;

			// A ByPattern monitor with a null BranchPattern would fail here, because Regex rejects
			// null.
			var branchPatternRegex = GetBranchMonitorRegex();

			foreach (var changeset in changesets) {
				var changesetMatched = CheckForBranchMatch(branchPatternRegex, changeset, DefaultBranch);
				if (changesetMatched) {
					matchedChangesets.Add(changeset);
				}
			}

			return matchedChangesets;
		}

		/// <summary>
		/// Whether a branch name is one the monitor type watches; every name matches when all
		/// branches are monitored.
		/// </summary>
		public virtual bool IsMatchingBranchByBranchMonitorType(string branchName) {
			if (BranchMonitorType == BranchMonitorType.AllBranches)
				return true;
			return GetBranchMonitorRegex().IsMatch(branchName)
				|| string.Equals(DefaultBranch, branchName, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// True when the branch matches ManualBranchFilter, so it is hidden from manual builds.
		/// </summary>
		public bool MatchesManualBranchExclusionFilter(string branchName) {
			return !string.IsNullOrWhiteSpace(ManualBranchFilter) && branchName != null
				&& Regex.IsMatch(branchName, ManualBranchFilter, CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);
		}

		private Regex GetBranchMonitorRegex() {
			var headRegexBuilder = string.Empty;

			switch (BranchMonitorType) {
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

			return new Regex(headRegexBuilder, CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);
		}

		protected virtual bool CheckForBranchMatch(Regex branchPatternRegex, IChangeset changeset, string defaultBranch) {
			var branch = changeset.Branch?.Path;
			return branchPatternRegex.IsMatch(branch)
						 || string.Equals(defaultBranch, branch, StringComparison.InvariantCultureIgnoreCase);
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

/*
 * Decides whether a repository change should start a build for one configuration, and disables the
 * trigger when its repository or configuration link goes away. HandleMessage sorts incoming
 * messages by runtime type: configuration and repository change messages may disable the trigger
 * and then return, while new-changeset messages are narrowed to triggering changesets for
 * RepositoryId. Each remaining changeset goes through TriggerBuildFromChangeset, a chain of
 * filters in which the first failing check returns without a build. The filters read the
 * attribute-driven plugin properties declared above them, and file, branch and duplicate checks
 * are delegated to the message context. Validate rejects file patterns that are not valid regular
 * expressions before the trigger is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.Exceptions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.API.Triggers.GetterTypes;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
	/// <summary>
	/// Trigger plugin based on repository activity
	/// </summary>
	[Serializable]
	[PlugIn("Other", "Repository", HelpUrlKey = "RepositoryTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
	[PlugInGroupOrder("Repository", 1)]
	[PlugInGroupOrder("Branch", 2)]
	[PlugInGroupOrder("Tags", 3)]
	[PlugInGroupOrder("Files", 4)]
	[PlugInGroupOrder("Comments", 5)]
	[PlugInGroupOrder("Users", 6)]
	[PlugInCategoryDescription("UserFiltering", "<strong>User Patterns</strong><br />Note that the exclude pattern overrides any include pattern.")]
	[PlugInCategoryDescription("CommentFiltering", "<strong>Comment Patterns</strong><br />Note that the exclude pattern overrides any include pattern.")]
	[PlugInCategoryDescription("PathFiltering", "<strong>File or Folder Patterns</strong>&emsp;&emsp;Note that the exclude patterns override any include patterns.")]
	public class RepositoryTriggerPlugIn: TriggerPlugIn, ITriggerMessageHandler
	{
		/// <summary>
		/// Anchored at both ends, so the whole repository username must match: a fixed prefix
		/// followed by a bracketed group of exactly 16 word characters, captured as configid.
		/// TagRulesMatch uses it to recognise tag changes made by the server itself.
		/// </summary>
		private const string _usernamePattern = @"^ContinuaCI\[(?<configid>\w{16})\]$";
		/// <summary>
		/// Static and compiled, so one instance is shared by every trigger object; it is only ever
		/// used for matching.
		/// </summary>
		private static readonly Regex usernameRegex = new Regex(_usernamePattern, RegexOptions.Compiled);

		/// <summary>
		/// Changesets and repository change messages are compared against this id; it is also the
		/// key for branch awareness and default branch lookups in BranchMatch.
		/// </summary>
		[PlugInProperty("Trigger", "Repository", Type = PlugInPropertyType.RadioButtonSelection, IsRequired = true, ValueOptionsGetterType = typeof(RepositoryPropertyValueOptionsGetterType), ValueOptionsGetterBlankSelectionText = "")]
		public virtual Guid RepositoryId { get; set; }

		/// <summary>
		/// The visibility rules below key off this value: EndTime shows QuietPeriodEndTime, while
		/// Default and EndTime both hide the QuietPeriod interval.
		/// </summary>
		[PlugInProperty("Trigger", "Quiet Period Type", Default = "Default", Type = PlugInPropertyType.RadioButtonSelection, HoverInformation = "If default is selected, the build will wait on the queue for {%Server.RepositoryTrigger.QuietPeriodInSeconds.Default%} seconds accumulating changesets before starting. The default is set by the server property 'Server.RepositoryTrigger.QuietPeriodInSeconds.Default'.", Description = "Select a non-default option to set a specific quiet period for this trigger.", UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
		public virtual QuietPeriodUnits QuietPeriodUnit { get; set; }

		[PlugInProperty("Trigger", "Quiet Until", Description = "The build will wait on the queue until the specified time of day accumulating changesets before starting.", Type = PlugInPropertyType.TimeSpan, IsRequired = true)]
		[VisibilityRule("QuietPeriodUnit", PlugInRuleOperator.EqualTo, nameof(QuietPeriodUnits.EndTime))]
		public virtual DateTime QuietPeriodEndTime { get; set; }

		/// <summary>
		/// Kept as a string rather than a number because it is expandable, so it may hold an
		/// expression; the validation type allows a positive integer or 0.
		/// </summary>
		[PlugInProperty("Trigger", "Quiet Interval", Description = "Length of time that a build will wait on the queue accumulating changesets before starting. Set this to 0 if you want one build per changeset.", Default = "5",  Expandable = true, HoverInformation = "Note that the quiet period will be extended by the same length of time every time a new changeset is detected", Type = PlugInPropertyType.Text, UseSmallInputBox = true, Validation = PluginValidationType.ExpandablePositiveIntegerOr0, IsRequired = true)]
		[VisibilityRule("QuietPeriodUnit", PlugInRuleOperator.NotIn, nameof(QuietPeriodUnits.Default) + "," + nameof(QuietPeriodUnits.EndTime))]
		public virtual string QuietPeriod { get; set; }

		[PlugInProperty("Trigger", "Associate Changesets", Type = PlugInPropertyType.RadioButtonSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), UseSmallInputBox = true, Description = "Which changesets to list on the Changes tab of the Build view for builds triggered by this trigger.", HoverInformation = "<dl class=\"dl-horizontal\"><dt>Latest:</dt><dd>Only list the latest changeset from each repository.</dd><dt>All since last successful build:</dt><dd>List all changesets from all repositories that have been committed since the last successful build.</dd></dl>", IsRequired = true)]
		public override BuildChangesetAssociationOptions ChangesetAssociation { get; set; }

		/// <summary>
		/// Only offered when the selected repository's tag contains "DVCS".
		/// </summary>
		[PlugInProperty("Trigger", "Only notify users who caused the build", Type = PlugInPropertyType.Boolean, Description = "Tick this to restrict any notification subscriptions for this build to the changeset author.", HoverInformation = "Note that that users will to need set up <a href=\"/account/repositories\">Repository User Mappings</a> to be recognised as the author of a changeset.")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "DVCS", UseTag = true)]
		public virtual bool OnlyNotifyTriggeringUsers { get; set; }

		/// <summary>
		/// Read by BranchMatch only when the repository is branch-aware, and also hides the
		/// by-trigger duplicate option when it is DefaultBranch.
		/// </summary>
		[PlugInProperty("Trigger", "Trigger On", "Branch", Type = PlugInPropertyType.RadioButtonSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "MultiBranch", UseTag = true)]
		public virtual TriggerBranchType TriggerBranchType { get; set; }

		/// <summary>
		/// BranchMatch expands this, trims it and matches it case-sensitively without anchors, so a
		/// pattern needs ^ and $ to match a whole branch name.
		/// </summary>
		[PlugInProperty("Trigger", "Branch Pattern", "Branch", Type = PlugInPropertyType.Text, IsRequired = true, PlaceHolderText = "Regular expression", DependencyFieldName = nameof(TriggerBranchType), DependencyValue = nameof(TriggerBranchType.PatternMatchedBranches), Expandable = true, Description = "Regular expression to determine which branches trigger a build. This matches against the full branch path which depends on the repository type as follows:<br /><br /> \r\n\t\t\t\t\t\t\t\t<dl class=\"dl-horizontal\">\r\n\t\t\t\t\t\t\t\t\t<dt>Git and Mercurial:</dt><dd>branchname</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>TFS and Plastic SCM:</dt><dd>/branchname</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>Subversion:</dt><dd>/branches/branchfolder/</dd>\r\n\t\t\t\t\t\t\t\t</dl>", Validation = PluginValidationType.RegexPattern)]
		[VisibilityRule(nameof(TriggerBranchType), PlugInRuleOperator.EqualTo, nameof(TriggerBranchType.PatternMatchedBranches))]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "MultiBranch", UseTag = true)]
		public virtual string BranchPattern { get; set; }

		/// <summary>
		/// When true, IsDuplicateToSkip checks builds from the whole configuration and ignores
		/// SkipDuplicateChangesetsBuiltByThisTrigger, which is hidden in that case.
		/// </summary>
		[PlugInProperty("Duplicate Commits", "Skip commits previously built for this configuration", Group = "Branch", Type = PlugInPropertyType.Boolean, Default = "False", HoverInformation = "Commits which have already been built on one branch may appear on a new branch after a merge. This option can be used to prevent this trigger starting a duplicate build for a commit previously built as a result of any trigger or manual build on this configuration.")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "Git", UseTag = true)]
		public virtual bool SkipDuplicateChangesetsBuiltForThisConfiguration { get; set; }

		/// <summary>
		/// Nullable so a trigger saved without a value is read as true by IsDuplicateToSkip, in
		/// line with the "True" default.
		/// </summary>
		[PlugInProperty("Duplicate Commits", "Skip commits previously built by this trigger", Group = "Branch", Type = PlugInPropertyType.Boolean, Default = "True", HoverInformation = "Commits which have already been built on one branch may appear on a new branch after a merge. This option can be used to prevent this trigger starting more than one build for the same commit.")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "Git", UseTag = true)]
		[VisibilityRule(nameof(TriggerBranchType), PlugInRuleOperator.NotEqualTo, nameof(TriggerBranchType.DefaultBranch))]
		[VisibilityRule(nameof(SkipDuplicateChangesetsBuiltForThisConfiguration), PlugInRuleOperator.EqualTo, "False")]
		public virtual bool? SkipDuplicateChangesetsBuiltByThisTrigger { get; set; }

		/// <summary>
		/// DoNotTriggerOnTagChanges makes TagRulesMatch reject changesets that are only tag changes
		/// and turns off the TriggerOnlyOnTagChanges check.
		/// </summary>
		[PlugInProperty("Trigger", "Trigger On", "Tags", Type = PlugInPropertyType.RadioButtonSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		public virtual TriggerTagType TriggerTagType { get; set; }

		/// <summary>
		/// Not required; it is used only with TagChangesForTagsMatchingPattern, where it is
		/// expanded and matched case-sensitively against the changed tag name, with a null name
		/// treated as empty.
		/// </summary>
		[PlugInProperty("Trigger", "Tag Pattern", "Tags", Type = PlugInPropertyType.Text, IsRequired = false, PlaceHolderText = "Regular expression", Default = @"release-.*", DependencyFieldName = nameof(TriggerTagType), DependencyValue = nameof(TriggerTagType.TagChangesForTagsMatchingPattern), Description = "Regular expression to determine which tags trigger a build.", Expandable = true, Validation = PluginValidationType.RegexPattern)]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.EqualTo, nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual string TagPattern { get; set; }

		/// <summary>
		/// This and the next two flags each reject only their own tag change type (new, deleted,
		/// moved) when unticked.
		/// </summary>
		[PlugInProperty("Trigger", "Trigger on new tags", "Tags", Type = PlugInPropertyType.Boolean, Default = "True")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool TriggerOnNewTags { get; set; }

		[PlugInProperty("Trigger", "Trigger on tag deletions", "Tags", Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool TriggerOnTagDeletions { get; set; }

		[PlugInProperty("Trigger", "Trigger on tag movements", "Tags", Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool TriggerOnTagMovements { get; set; }

		/// <summary>
		/// When false, any tag change whose username matches usernameRegex is rejected; when true,
		/// such a change is still rejected if its captured id is this trigger's own configuration.
		/// </summary>
		[PlugInProperty("Trigger", "Include tag changes made by Continua CI", "Tags", Description = "Tick to include any of the above tag changes which are made by ContinuaCI event handlers. To avoid circular dependencies, tag changes made by the current configuration are ignored.", Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool TriggerOnContinuaTags { get; set; }

		[PlugInProperty("Trigger", "Build tagged changeset", "Tags", Description = "If tag is new or updated, build the tagged changeset instead of the latest changeset. If triggering on a tag deletion, this will be ignored and the latest changeset will be built.", Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool BuildTaggedChangeset { get; set; }

		/// <summary>
		/// Checked first in TagRulesMatch, and only while TriggerTagType is not
		/// DoNotTriggerOnTagChanges.
		/// </summary>
		[PlugInProperty("Trigger", "Only trigger on tag changes", "Tags", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick this to ignore changesets which are not the result of a tag change.")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "TagAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerTagType), PlugInRuleOperator.In, nameof(TriggerTagType.TagChangesForAllTags) + "," + nameof(TriggerTagType.TagChangesForTagsMatchingPattern))]
		public virtual bool TriggerOnlyOnTagChanges { get; set; }

		/// <summary>
		/// Backing list for FileIncludePatterns; null until that property is first read or set.
		/// </summary>
		private List<string> _fileIncludePatterns;

		/// <summary>
		/// Gates three things: RequiredFileChangesExist, expansion of the include patterns, and
		/// whether change types are passed to the context's file match.
		/// </summary>
		[PlugInProperty("Options", "Only trigger when files or folders are changed.", "Files", Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to show more file/folder filtering options.", HoverInformation = "Tick this to ignore changesets which do not include file or folder changes. Depending on the repository type, this will exclude changesets which are due only to property changes, tagging or branching. Note that some repository types only record file not folder changes")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		public virtual bool TriggerOnlyOnFileChanges { get; set; }

		/// <summary>
		/// An empty selection makes RequiredFileChangesExist reject every changeset while
		/// TriggerOnlyOnFileChanges is on.
		/// </summary>
		[PlugInProperty("Options", "File or Folder\n Change Types", "Files", Type = PlugInPropertyType.MultipleSelection, Default = nameof(TriggerFileChangeAction.Added) + "," + nameof(TriggerFileChangeAction.Deleted) + "," + nameof(TriggerFileChangeAction.Modified) + "," + nameof(TriggerFileChangeAction.Moved) + "," + nameof(TriggerFileChangeAction.Unknown), DependencyFieldName = nameof(TriggerOnlyOnFileChanges), DependencyValue = "True", Description = "Only changesets containing file or folder changes of these types will trigger a build.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerOnlyOnFileChanges), PlugInRuleOperator.EqualTo, "True")]
		public TriggerFileChangeAction[] TriggerOnlyOnFileChangeTypes { get; set; }

		/// <summary>
		/// A single pattern with no plugin attribute; the FileIncludePatterns getter moves it into
		/// the include list and clears it.
		/// </summary>
		public virtual string FilePattern { get; set; }

		[PlugInProperty("PathFiltering", "Include", "Files", Type = PlugInPropertyType.Memo, IsRequired = false, PlaceHolderText = "List of regular expressions", Default = "", DependencyFieldName = nameof(TriggerOnlyOnFileChanges), DependencyValue = "True", Expandable = true, Size = 3, Description = "Only changesets containing paths which match ANY of these regular expressions will trigger a build.", HoverInformation = "One regular expression per line. Leave blank to include all changesets.\nFor branch-aware repository types, each regular expression pattern is matched against each file path relative to the branch folder.", Validation = PluginValidationType.RegexPattern)]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		[VisibilityRule(nameof(TriggerOnlyOnFileChanges), PlugInRuleOperator.EqualTo, "True")]
		public string[] FileIncludePatterns
		{
			get
			{
				// Created lazily so a trigger whose list was never set still returns an empty
				// array rather than null.
				if (_fileIncludePatterns == null)
				{
					_fileIncludePatterns = new List<string>();
				}
				// Folds a pending single pattern onto the end of the list. Example: list
				// ["src/.*"] and FilePattern "docs/.*" give ["src/.*", "docs/.*"].
				if (!string.IsNullOrEmpty(FilePattern))
				{
					_fileIncludePatterns.Add(FilePattern);
					// Clearing it ensures the pattern is appended once; without this, every read
					// would add another copy.
					FilePattern = null;
				}
				// Returns a new array on every read, so changing the returned array does not
				// change the stored list.
				return _fileIncludePatterns.ToArray();
			}
			// Replaces the whole list with a copy of the assigned array.
			set => _fileIncludePatterns = value.ToList();
		}

		/// <summary>
		/// Unlike the include patterns, these are expanded even when TriggerOnlyOnFileChanges is
		/// off; they are skipped only for changesets with no files.
		/// </summary>
		[PlugInProperty("PathFiltering", "Exclude", "Files", Type = PlugInPropertyType.Memo, IsRequired = false, PlaceHolderText = "List of regular expressions", Default = "", DependencyFieldName = nameof(TriggerOnlyOnFileChanges), DependencyValue = "True", Expandable = true, Size = 2, Description = "Exclude changesets which contain paths which match ANY of these regular expressions.", HoverInformation = "One regular expression per line. Leave blank to exclude no changesets.\nFor branch-aware repository types, each regular expression pattern is matched against each file path relative to the branch folder.", Validation = PluginValidationType.RegexPattern)]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		public virtual string[] FileExcludePatterns { get; set; }

		/// <summary>
		/// Passed through unchanged to the context's file pattern check, together with
		/// IgnoreCaseWithFilePattern.
		/// </summary>
		[PlugInProperty("PathFiltering", "Exclude Where", "Files", Type = PlugInPropertyType.RadioButtonSelection, Default = "AllFileAndFolderPathsMatchExcludePatterns", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		public virtual RepoTriggerFileExcludeType ExcludeWhere { get; set; }

		[PlugInProperty("PathFiltering", "Ignore case when matching files and folders", "Files", Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule(nameof(RepositoryId), PlugInRuleOperator.Contains, "FileAware", UseTag = true)]
		public virtual bool IgnoreCaseWithFilePattern { get; set; }

		/// <summary>
		/// Blank means every changeset passes; a non-blank value rejects changesets whose comment
		/// is empty.
		/// </summary>
		[PlugInProperty("CommentFiltering", "Include", "Comments", Type = PlugInPropertyType.Text, IsRequired = false, PlaceHolderText = "Regular expression", Expandable = true, Default = "", Description = "Only changesets with comments which match this regular expression will trigger a build.", HoverInformation = "Leave blank to include all comments", Validation = PluginValidationType.RegexPattern)]
		public virtual string CommentPattern { get; set; }

		/// <summary>
		/// A changeset with an empty comment is never excluded; a pattern that fails to expand or
		/// compile excludes the changeset.
		/// </summary>
		[PlugInProperty("CommentFiltering", "Exclude", "Comments", Type = PlugInPropertyType.Text, IsRequired = false, PlaceHolderText = "Regular expression", Expandable = true, Default = "", Description = "Changesets with comments which match this regular expression will NOT trigger a build.", HoverInformation = "Leave blank to exclude no comments", Validation = PluginValidationType.RegexPattern)]
		public virtual string CommentExcludePattern { get; set; }

		/// <summary>
		/// One flag controls both the include and the exclude comment regex.
		/// </summary>
		[PlugInProperty("CommentFiltering", "Ignore case when matching comment", "Comments", Type = PlugInPropertyType.Boolean, Default = "False")]
		public virtual bool IgnoreCaseWithCommentPattern { get; set; }

		[PlugInProperty("UserFiltering", "Include", "Users", Type = PlugInPropertyType.Text, IsRequired = false, PlaceHolderText = "Regular expression", Expandable = true, Default = "", Description = "Only changesets with user name fields which match this regular expression will trigger a build.", HoverInformation = "Leave blank to include all usernames", Validation = PluginValidationType.RegexPattern)]
		public virtual string UserPattern { get; set; }

		[PlugInProperty("UserFiltering", "Exclude", "Users", Type = PlugInPropertyType.Text, IsRequired = false, PlaceHolderText = "Regular expression", Expandable = true, Default = "", Description = "Changesets with user name fields which match this regular expression will NOT trigger a build.", HoverInformation = "Leave blank to exclude no usernames", Validation = PluginValidationType.RegexPattern)]
		public virtual string UserExcludePattern { get; set; }

		/// <summary>
		/// One flag controls both the include and the exclude user regex.
		/// </summary>
		[PlugInProperty("UserFiltering", "Ignore case when matching user name fields", "Users", Type = PlugInPropertyType.Boolean, Default = "False")]
		public virtual bool IgnoreCaseWithUserPattern { get; set; }

		/// <summary>
		/// Chooses which changeset fields the user patterns are tested against; a selected field
		/// whose value is empty is skipped rather than counted as a match or a miss.
		/// </summary>
		[PlugInProperty("UserFiltering", "Fields", "Users", Type = PlugInPropertyType.MultipleSelection, Default = nameof(UserTriggerFilteringFields.RepositoryUsername) + "," + nameof(UserTriggerFilteringFields.MappedUserUsername) + "," + nameof(UserTriggerFilteringFields.MappedUserFullName), Description = "Select which fields to apply the filters to.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual UserTriggerFilteringFields[] UserFields { get; set; }

		/// <summary>
		/// A changeset counts as unmapped when its UserId is Guid.Empty.
		/// </summary>
		[PlugInProperty("UserFiltering", "Only trigger on changesets which are mapped to a Continua CI user", "Users", Type = PlugInPropertyType.Boolean, Default = "False")]
		public virtual bool OnlyAllowMappedUser { get; set; }

		public override bool ExecuteAsynchronously => false;

		public override string GetDescription(ITriggerDescriptionContext context)
		{
			// The context turns RepositoryId into the repository's display name.
			return $"Trigger build when for a changeset is detected for repository '{context.GetRepositoryName(RepositoryId)}'";
		}

		/// <summary>
		/// Each branch tests the runtime message type; the four types handled here are the ones
		/// listed in HandledMessageTypes.
		/// </summary>
		public void HandleMessage(IMessage message, ITriggerMessageContext context)
		{
			// Computed once and reused in every log line for this message.
			var shortDescription = context.TriggerDescriptionWithConfigLink;

			// Configuration changed message
			if (message is NHibernateEntityChangedMessage<Configuration> configChanged)
			{
				var configId = configChanged.Id;
				Log.Write.Debug("Trigger", $"Handling configuration entity changed message for configuration id: {configId}");

				// Disables only when the changed configuration is this trigger's own and no longer
				// contains its repository; changes to any other configuration are ignored.
				if (context.IsThisTriggerForConfiguration(configId)
					&& !context.ConfigurationContainsRepository(configId))
				{
					Log.Write.Warning("Trigger", $"Repository Trigger {shortDescription} has been disabled. The repository no longer belongs to the configuration");
					context.DisableTrigger();
				}
				// Returning here stops a configuration message from reaching the changeset
				// handling below.
				return;
			}

			// Repository message
			if (message is EntityChangedMessage<Repository> repoChangeMesssage)
			{
				Log.Write.Debug("Trigger", $"Handling repository entity changed message for repository id: {repoChangeMesssage.Id}");

				// Messages for other repositories are ignored; for this one only Deleted or
				// Archived disable the trigger, and any other change type leaves it running.
				if (repoChangeMesssage.Id == RepositoryId)
				{
					if (repoChangeMesssage.Change == ChangeType.Deleted || repoChangeMesssage.Change == ChangeType.Archived)
					{
						Log.Write.Warning("Trigger", $"Repository trigger {shortDescription} has been disabled. The repository {repoChangeMesssage.Name} has been archived or deleted");
						context.DisableTrigger();
					}
				}
				return;
			}

			// New changeset message(s)
			var triggerChangesets = new List<ChangesetDTO>();
			// The batch form filters each changeset on TriggerBuild and repository id here;
			// rejected ones are logged and dropped, so the rest still go ahead.
			if (message is NewChangesetsMessage newChangesetsMessage)
			{
				foreach (var changeset in newChangesetsMessage.Changesets)
				{
					if (!changeset.TriggerBuild)
					{
						var repoTag = Link.Tag(2002, changeset.RepositoryId, changeset.RepositoryName);
						Log.Write.Debug("Trigger", $"Changeset in new changesets message for repository '{repoTag}' is marked as non-triggering and is not handled by trigger {shortDescription}");
					}
					else if (changeset.RepositoryId != RepositoryId)
					{
						var repoTag = Link.Tag(2002, changeset.RepositoryId, changeset.RepositoryName);
						Log.Write.Debug("Trigger", $"Changeset in new changesets message for repository '{repoTag}' does not match trigger repository id {RepositoryId} and is not handled by trigger {shortDescription}");
					}
					else
					{
						triggerChangesets.Add(changeset);
					}
				}
			}
			else if (message is NewChangesetMessage newChangesetMessage)
			{
				// The single form checks for a missing changeset and TriggerBuild but not the
				// repository id; TriggerBuildFromChangeset checks that again.
				if (newChangesetMessage.Changeset == null)
				{
					Log.Write.Debug("Trigger", $"New changeset message has no changeset and is not handled by trigger {shortDescription}");
					return;
				}

				if (!newChangesetMessage.Changeset.TriggerBuild)
				{
					var repoTag = Link.Tag(2002, newChangesetMessage.Changeset.RepositoryId, newChangesetMessage.Changeset.RepositoryName);
					Log.Write.Debug("Trigger", $"Changeset '{newChangesetMessage.Changeset.RepositoryChangeId}' in new changeset message for repository '{repoTag}' is marked as non-triggering and is not handled by trigger {shortDescription}");
					return;
				}

				var changeset = newChangesetMessage.Changeset;
				triggerChangesets.Add(changeset);
			}
			else
			{
				// Any other message type is ignored.
				return;
			}

			// Each changeset is judged on its own, so one batch message can start several builds.
			foreach (var changeset in triggerChangesets)
			{
				TriggerBuildFromChangeset(context, changeset);
			}
		}

		/// <summary>
		/// Runs the filters in a fixed order and starts a build only when all of them pass. The
		/// cheap property checks come first, the file match done by the context follows, and the
		/// branch check is last; each rejecting check logs its own reason, apart from the silent
		/// rejections in TagRulesMatch.
		/// </summary>
		private void TriggerBuildFromChangeset(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking if repository trigger {shortDescription} should trigger a build from changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}'");

			// Repeats the HandleMessage checks because the single-changeset path never compared
			// the repository id.
			if (!changeset.TriggerBuild || changeset.RepositoryId != RepositoryId)
			{
				Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' is not set to trigger build for the repository with id '{RepositoryId}' for trigger {shortDescription}. TriggerBuild = {changeset.TriggerBuild}. Changeset repo id = {changeset.RepositoryId}");
				return;
			}

			// With OnlyAllowMappedUser on, a changeset with no mapped user is dropped before any
			// pattern is evaluated.
			if (OnlyAllowMappedUser && changeset.UserId == Guid.Empty)
			{
				Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription} is not mapped to a Continua CI user.");
				return;
			}

			if (IsDuplicateToSkip(context, changeset))
			{
				return;
			}

			// Check if the trigger's patterns match the changeset
			if (!CommentPatternIsMatch(context, changeset))
			{
				return;
			}

			// Runs only after the include pattern has passed, so a comment that matches both
			// patterns is rejected: exclude wins.
			if (CommentExcludePatternIsMatch(context, changeset))
			{
				return;
			}

			if (!UserPatternIsMatch(context, changeset))
			{
				return;
			}

			// Same ordering as the comments: a user matching both the include and the exclude
			// pattern is rejected.
			if (UserExcludePatternIsMatch(context, changeset))
			{
				return;
			}

			// Tag rules run before the file checks, so a tag-only changeset with no files can be
			// accepted here; TriggerOnlyOnFileChanges can still drop it in the next step.
			if (!TagRulesMatch(context, changeset))
			{
				return;
			}

			if (!RequiredFileChangesExist(context, changeset))
			{
				return;
			}

			// A failed expansion of any single pattern ends the check with no build, rather than
			// running with a partial pattern list.
			if (!TryGetExpandedFileIncludePatterns(context, changeset, out var fileIncludePatterns))
			{
				return;
			}

			if (!TryGetExpandedFileExcludePatterns(context, changeset, out var fileExcludePatterns))
			{
				return;
			}

			// Change types are passed only while TriggerOnlyOnFileChanges is on; otherwise null is
			// passed, so a saved selection of types has no effect.
			var triggerOnlyOnFileChangeTypes = TriggerOnlyOnFileChanges
				? TriggerOnlyOnFileChangeTypes
				: null;

			Log.Write.Debug("Trigger", $"Checking trigger patterns for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
			// The context receives the changeset id and the expanded pattern lists, and does the
			// per-file matching itself.
			if (!context.CheckChangesetFilesMatchTriggerPatterns(changeset.Id, triggerOnlyOnFileChangeTypes, fileIncludePatterns, fileExcludePatterns, IgnoreCaseWithFilePattern, ExcludeWhere))
			{
				return;
			}
			Log.Write.Debug("Trigger", $"File patterns match for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}. Checking branch patterns.");

			// Branch matching comes last, after the file patterns have passed.
			if (!BranchMatch(context, changeset))
			{
				return;
			}

			Log.Write.Debug("Trigger", $"Starting build on changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
			context.StartBuild(changeset);
		}

		/// <summary>
		/// Non-branch-aware repositories always pass. The two default branch modes compare names
		/// ignoring case, so "Main" matches a default of "main", while the pattern mode uses a
		/// case-sensitive regex. A TriggerBranchType value not covered by the switch also passes.
		/// </summary>
		private bool BranchMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (!context.IsBranchAware(RepositoryId))
			{
				return true;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Repository with id {RepositoryId} is branch-aware - checking branch in changeset with revision '{changeset.RepositoryChangeId}, comment '{changeset.Comment}' and branch '{changeset.Branch}' for trigger {shortDescription}.");
			switch (TriggerBranchType)
			{
				case TriggerBranchType.DefaultBranch:
					var branchId = context.GetDefaultBranch(RepositoryId);
					if (!changeset.Branch.Equals(branchId, StringComparison.OrdinalIgnoreCase))
					{
						Log.Write.Debug("Trigger", $"Changeset branch '{changeset.Branch}' does not match default branch '{branchId}' for changeset with revision '{changeset.RepositoryChangeId} and comment '{changeset.Comment}' for trigger {shortDescription}.");
						return false;
					}
					break;
				case TriggerBranchType.DefaultConfigurationMappedBranch:
					var mappedBranchId = context.GetDefaultMappedBranch(RepositoryId);
					if (!changeset.Branch.Equals(mappedBranchId, StringComparison.OrdinalIgnoreCase))
					{
						Log.Write.Debug("Trigger", $"Changeset branch '{changeset.Branch}' does not match default mapped configuration branch '{mappedBranchId}' for changeset with revision '{changeset.RepositoryChangeId} and comment '{changeset.Comment}' for trigger {shortDescription}.");
						return false;
					}
					break;
				case TriggerBranchType.PatternMatchedBranches:
					// Starts as the raw pattern so the error log still has a pattern to show if
					// expansion itself throws.
					var branchPattern = BranchPattern;
					try
					{
						branchPattern = context.ExpandQueryExpression(BranchPattern, true);
						// A blank expanded pattern rejects the changeset. The match is unanchored:
						// "release" matches the branch "feature/release-2".
						if (string.IsNullOrWhiteSpace(branchPattern) || !Regex.IsMatch(changeset.Branch, branchPattern.Trim()))
						{
							Log.Write.Debug("Trigger", $"Changeset branch '{changeset.Branch}' does not match branch pattern '{branchPattern}' for changeset with revision '{changeset.RepositoryChangeId} and comment '{changeset.Comment}' for trigger {shortDescription}.");
							return false;
						}
					}
					catch (Exception ex)
					{
						Log.Write.Error("Trigger", $"An error occurred while matching the changeset branch against pattern '{branchPattern}' for repository trigger {shortDescription}. Check that the pattern is a valid regular expression. Details: {ex.Message}");
						return false;
					}
					break;
			}
			return true;
		}

		/// <summary>
		/// Always hands back a list, even an empty one. Blank entries are skipped both before and
		/// after expansion, and an exception on any pattern makes the whole method return false.
		/// </summary>
		private bool TryGetExpandedFileExcludePatterns(ITriggerMessageContext context, ChangesetDTO changeset, out List<string> fileExcludePatterns)
		{
			fileExcludePatterns = new List<string>();
			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Getting exclude patterns for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
			// With no files in the changeset there is nothing to exclude, so expansion is skipped
			// and an empty list is returned.
			if (FileExcludePatterns == null || changeset.FileCount < 1)
			{
				return true;
			}

			foreach (var pattern in FileExcludePatterns)
			{
				try
				{
					if (string.IsNullOrWhiteSpace(pattern))
					{
						continue;
					}
					var expandedPattern = context.ExpandQueryExpression(pattern, true);
					if (!string.IsNullOrWhiteSpace(expandedPattern))
					{
						fileExcludePatterns.Add(expandedPattern);
					}
				}
				catch (Exception ex)
				{
					Log.Write.Error("Trigger", $"An error occurred while expanding file exclude pattern '{pattern}' for repository trigger {shortDescription}: {ex.Message}");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only enforced when TriggerOnlyOnFileChanges is on: the changeset must report at least
		/// one file, and at least one change type must be selected.
		/// </summary>
		private bool RequiredFileChangesExist(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking if we are only triggering on file changes for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
			if (!TriggerOnlyOnFileChanges)
			{
				return true;
			}
			Log.Write.Debug("Trigger", $"We are only triggering on file changes for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");

			if (changeset.FileCount < 1)
			{
				Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' has no file count for trigger {shortDescription}.");
				return false;
			}

			if (TriggerOnlyOnFileChangeTypes.Length < 1)
			{
				Log.Write.Debug("Trigger", $"No file change types selected for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// When TriggerOnlyOnFileChanges is off, the include patterns are never expanded and an
		/// empty list is returned, so they have no effect; the exclude patterns are still applied.
		/// </summary>
		private bool TryGetExpandedFileIncludePatterns(ITriggerMessageContext context, ChangesetDTO changeset, out List<string> fileIncludePatterns)
		{
			fileIncludePatterns = new List<string>();
			if (!TriggerOnlyOnFileChanges)
			{
				return true;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Getting include patterns for changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");
			if (FileIncludePatterns == null)
			{
				return true;
			}
			foreach (var pattern in FileIncludePatterns)
			{
				try
				{
					if (string.IsNullOrWhiteSpace(pattern))
					{
						continue;
					}
					// Entries that expand to blank are dropped, so an expression that evaluates to
					// nothing does not become a pattern.
					var expandedPattern = context.ExpandQueryExpression(pattern, true);
					if (string.IsNullOrWhiteSpace(expandedPattern))
					{
						continue;
					}
					fileIncludePatterns.Add(expandedPattern);
				}
				catch (Exception ex)
				{
					Log.Write.Error("Trigger", $"An error occurred while expanding file include pattern '{pattern}' for repository trigger {shortDescription}: {ex.Message}");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true for any changeset that has file commits or is not a tag change, once the
		/// only-tag-changes check has passed. Tag-only changesets must then pass, in order: the
		/// trigger type, the per-type checkboxes, the tag pattern, and the self-tagging check.
		/// </summary>
		private bool TagRulesMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			var shortDescription = context.TriggerDescriptionWithConfigLink;
			Log.Write.Debug("Trigger", $"Checking tag triggering properties of changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");

			// "Only trigger on tag changes" is honoured only while tag triggering is enabled. With
			// DoNotTriggerOnTagChanges the hidden checkbox has no effect.
			if (TriggerTagType != TriggerTagType.DoNotTriggerOnTagChanges
				&& TriggerOnlyOnTagChanges
				&& !changeset.IsTagChange)
			{
				Log.Write.Debug("Trigger", $"Only triggering on tag changes and changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' is not a tag change for trigger {shortDescription}.");
				return false;
			}
			Log.Write.Debug("Trigger", $"Checking if changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription} has no file commits.");
			// A changeset with file commits is accepted here whatever the tag settings are.
			if (changeset.HasFileCommits)
			{
				return true;
			}

			Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' has no file commits - checking tag details for trigger {shortDescription}.");
			if (!changeset.IsTagChange)
			{
				return true;
			}

			Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription} is tag change.");
			// A tag-only changeset is rejected when tag triggering is turned off.
			if (TriggerTagType == TriggerTagType.DoNotTriggerOnTagChanges)
			{
				return false;
			}

			Log.Write.Debug("Trigger", $"Checking if changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription} is an accepted tag change type.");
			// Each tag change type is rejected only when its own checkbox is off. A type other
			// than Insert, Delete or Update passes through.
			if ((!TriggerOnNewTags && (changeset.TagChangeType == ChangesetTagChangeType.Insert))
				|| (!TriggerOnTagDeletions && (changeset.TagChangeType == ChangesetTagChangeType.Delete))
				|| (!TriggerOnTagMovements && (changeset.TagChangeType == ChangesetTagChangeType.Update)))
			{
				return false;
			}

			// There is no blank check here: an expanded pattern that is an empty string matches
			// every tag name.
			if (TriggerTagType == TriggerTagType.TagChangesForTagsMatchingPattern)
			{
				var tagPattern = TagPattern;
				try
				{
					tagPattern = context.ExpandQueryExpression(tagPattern, true);
					if (!Regex.IsMatch(changeset.ChangedTagName ?? string.Empty, tagPattern))
					{
						return false;
					}
				}
				catch (Exception ex)
				{
					Log.Write.Error("Trigger", $"An error occurred while matching the changeset tag against pattern '{tagPattern}' for repository trigger {shortDescription}: {ex.Message}");
					return false;
				}
			}

			// A null username is treated as an empty string, which the anchored pattern can never
			// match.
			var usernameGroups = usernameRegex.Match(changeset.RepositoryUserName ?? string.Empty);
			var isContinuaTagChange = usernameGroups.Success;
			if (isContinuaTagChange)
			{
				Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription} is Continua tag change.");
				if (!TriggerOnContinuaTags)
				{
					return false;
				}
				// Holds the 16-character id captured from the username; it is compared with the
				// short string form of the trigger's configuration id.
				var configId = isContinuaTagChange
					? usernameGroups.Groups["configid"].Value
					: string.Empty;
				var triggerConfigId = context.GetTriggerConfigurationId();
				// If the context returns Guid.Empty, the self-tag comparison is skipped and the
				// tag change is accepted.
				if (triggerConfigId != Guid.Empty)
				{
					var shortTriggerConfigId = triggerConfigId.ToShortString();
					// A tag made by this same configuration is rejected so that its own tagging
					// cannot start another build of itself.
					if (configId == shortTriggerConfigId)
					{
						return false;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Returns true to exclude. A changeset is excluded when any selected field matches, or
		/// when the pattern fails to expand or compile. A pattern that is empty before expansion,
		/// or blank after it, excludes nothing.
		/// </summary>
		private bool UserExcludePatternIsMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (string.IsNullOrEmpty(UserExcludePattern))
			{
				return false;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking include user pattern '{UserExcludePattern}' against changeset with revision '{changeset.RepositoryChangeId}', repository username '{changeset.RepositoryUserName}', CI username '{changeset.UserName}' and CI full name '{changeset.FullName}' for trigger {shortDescription}.");

			var userExcludePattern = UserExcludePattern;
			try
			{
				var expandedPattern = context.ExpandQueryExpression(userExcludePattern, true);
				if (string.IsNullOrWhiteSpace(expandedPattern))
				{
					return false;
				}

				var options = RegexOptions.None;
				if (IgnoreCaseWithUserPattern)
				{
					options |= RegexOptions.IgnoreCase;
				}
				var userExcludeRegex = new Regex(expandedPattern, options);

				// Checks stop at the first selected field that matches, since a single match is
				// enough to exclude.
				if (UserFields.Contains(UserTriggerFilteringFields.RepositoryUsername))
				{
					if (!string.IsNullOrEmpty(changeset.RepositoryUserName))
					{
						if (userExcludeRegex.IsMatch(changeset.RepositoryUserName))
						{
							return true;
						}
					}
				}
				if (UserFields.Contains(UserTriggerFilteringFields.MappedUserUsername))
				{
					if (!string.IsNullOrEmpty(changeset.UserName))
					{
						if (userExcludeRegex.IsMatch(changeset.UserName))
						{
							return true;
						}
					}
				}
				if (UserFields.Contains(UserTriggerFilteringFields.MappedUserFullName))
				{
					if (!string.IsNullOrEmpty(changeset.FullName))
					{
						if (userExcludeRegex.IsMatch(changeset.FullName))
						{
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write.Error("Trigger", $"An error occurred while matching the changeset user fields against exclude pattern '{userExcludePattern}' for repository trigger {shortDescription}. Check that the pattern is a valid regular expression. Details: {ex.Message}");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true to include. A blank pattern includes everything. Otherwise at least one
		/// selected, non-empty field must match, so with no fields selected every changeset is
		/// rejected. An expansion or regex error rejects the changeset.
		/// </summary>
		private bool UserPatternIsMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (string.IsNullOrWhiteSpace(UserPattern))
			{
				return true;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking include user pattern '{UserPattern}' against changeset with revision '{changeset.RepositoryChangeId}', repository username '{changeset.RepositoryUserName}', CI username '{changeset.UserName}' and CI full name '{changeset.FullName}' for trigger {shortDescription}.");

			var userPattern = UserPattern;
			try
			{
				var expandedPattern = context.ExpandQueryExpression(userPattern, true);
				if (string.IsNullOrWhiteSpace(expandedPattern))
				{
					return true;
				}
				var options = RegexOptions.None;
				if (IgnoreCaseWithUserPattern)
				{
					options |= RegexOptions.IgnoreCase;
				}
				var userIncludeRegex = new Regex(expandedPattern, options);
				var isIncluded = false;
				if (UserFields.Contains(UserTriggerFilteringFields.RepositoryUsername))
				{
					if (!string.IsNullOrEmpty(changeset.RepositoryUserName))
					{
						if (userIncludeRegex.IsMatch(changeset.RepositoryUserName))
						{
							isIncluded = true;
						}
					}
				}
				if (UserFields.Contains(UserTriggerFilteringFields.MappedUserUsername))
				{
					if (!string.IsNullOrEmpty(changeset.UserName))
					{
						if (userIncludeRegex.IsMatch(changeset.UserName))
						{
							isIncluded = true;
						}
					}
				}
				if (UserFields.Contains(UserTriggerFilteringFields.MappedUserFullName))
				{
					if (!string.IsNullOrEmpty(changeset.FullName))
					{
						if (userIncludeRegex.IsMatch(changeset.FullName))
						{
							isIncluded = true;
						}
					}
				}
				if (!isIncluded)
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.Write.Error("Trigger", $"An error occurred while matching the changeset user fields against include pattern '{userPattern}' for repository trigger {shortDescription}. Check that the pattern is a valid regular expression. Details: {ex.Message}");
				return false;
			}
			return true;
		}
		/// <summary>
		/// Returns true to exclude. The comment is matched against the expanded pattern, and an
		/// expansion or regex error counts as a match, so the changeset is excluded.
		/// </summary>
		private bool CommentExcludePatternIsMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (string.IsNullOrEmpty(CommentExcludePattern) || string.IsNullOrEmpty(changeset.Comment))
			{
				return false;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking exclude comment pattern '{CommentExcludePattern}' against changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger {shortDescription}.");

			var pattern = CommentExcludePattern;
			try
			{
				var expandedPattern = context.ExpandQueryExpression(pattern, true);
				if (string.IsNullOrWhiteSpace(expandedPattern))
				{
					return false;
				}

				var options = RegexOptions.None;
				if (IgnoreCaseWithCommentPattern)
				{
					options |= RegexOptions.IgnoreCase;
				}

				var regex = new Regex(expandedPattern, options);
				if (regex.IsMatch(changeset.Comment))
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Write.Error("Trigger", $"An error occurred while matching the changeset comment against exclude pattern '{CommentExcludePattern}' for repository trigger {shortDescription}. Check that the pattern is a valid regular expression. Details: {ex.Message}");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true to include. The empty-comment check runs before expansion, so an empty
		/// comment is rejected even when the pattern later expands to blank, although the same
		/// blank expansion lets every non-empty comment through.
		/// </summary>
		private bool CommentPatternIsMatch(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (string.IsNullOrWhiteSpace(CommentPattern))
			{
				return true;
			}

			var shortDescription = context.TriggerDescriptionWithConfigLink;

			Log.Write.Debug("Trigger", $"Checking include comment pattern '{CommentPattern}' against changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for trigger  {shortDescription}.");
			if (string.IsNullOrEmpty(changeset.Comment))
			{
				return false;
			}

			var pattern = CommentPattern;
			try
			{
				var expandedPattern = context.ExpandQueryExpression(pattern, true);
				if (string.IsNullOrWhiteSpace(expandedPattern))
				{
					return true;
				}

				var options = RegexOptions.None;
				if (IgnoreCaseWithCommentPattern)
				{
					options |= RegexOptions.IgnoreCase;
				}

				var regex = new Regex(expandedPattern, options);
				if (!regex.IsMatch(changeset.Comment))
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.Write.Error("Trigger", $"An error occurred while matching the changeset comment against include pattern '{pattern}' for repository trigger {shortDescription}. Check that the pattern is a valid regular expression. Details: {ex.Message}");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Applies only when the repository type string is exactly "Git" in an ordinal comparison.
		/// Config option true: configuration-wide check. Config option false and trigger option
		/// true or null: the check is limited to this trigger. Both false: no lookup is made at
		/// all.
		/// </summary>
		private bool IsDuplicateToSkip(ITriggerMessageContext context, ChangesetDTO changeset)
		{
			if (changeset.RepositoryType != "Git")
			{
				return false;
			}
			var checkForConfigBuilds = SkipDuplicateChangesetsBuiltForThisConfiguration;
			var checkForTriggerBuilds = !SkipDuplicateChangesetsBuiltForThisConfiguration && (SkipDuplicateChangesetsBuiltByThisTrigger ?? true);
			// The second argument tells the context whether to restrict the lookup to builds
			// started by this trigger.
			if ((checkForConfigBuilds || checkForTriggerBuilds) && context.BuildAlreadyExistsForChangeset(changeset, checkForTriggerBuilds))
			{
				var configId = context.GetTriggerConfigurationId();
				Log.Write.Debug("Trigger", $"Changeset with revision '{changeset.RepositoryChangeId}' and comment '{changeset.Comment}' for the repository with id '{RepositoryId}' for trigger {context.TriggerDescriptionWithConfigLink} has already been built for configuration id {configId}.");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Builds a new array on each access; it has to list every type that HandleMessage branches
		/// on.
		/// </summary>
		public IEnumerable<Type> HandledMessageTypes => new[] {
			typeof(NewChangesetMessage),
			typeof(NewChangesetsMessage),
			typeof(EntityChangedMessage<Repository>),
			typeof(NHibernateEntityChangedMessage<Configuration>)
		};

		public override string Name { get => "Repository Trigger"; }

		/// <summary>
		/// Checks only file include and exclude patterns; comment, user, branch and tag patterns
		/// are checked only when matched. It returns true or throws, never false. Reading
		/// FileIncludePatterns here also folds any pending FilePattern into the list.
		/// </summary>
		public override bool Validate()
		{
			var badFileIncludePatterns = new List<string>();
			if (FileIncludePatterns != null)
			{
				foreach (var pattern in FileIncludePatterns)
				{
					// Blank entries, and entries that IsExpression reports as expressions, are not
					// checked as regexes here, since they are expanded before they are matched.
					if (!string.IsNullOrWhiteSpace(pattern)
						&& !pattern.IsExpression()
						&& !pattern.IsValidRegex())
					{
						badFileIncludePatterns.Add(pattern);
					}
				}
			}

			var badFileExcludePatterns = new List<string>();
			if (FileExcludePatterns != null)
			{
				foreach (var pattern in FileExcludePatterns)
				{
					if (!string.IsNullOrWhiteSpace(pattern)
						&& !pattern.IsExpression()
						&& !pattern.IsValidRegex())
					{
						badFileExcludePatterns.Add(pattern);
					}
				}
			}

			if (badFileIncludePatterns.Count < 1 && badFileExcludePatterns.Count < 1)
			{
				return true;
			}

			// Example: include "a(" and exclude "[b" give the header, then "\n'a('," and "\n'[b',"
			// appended in that order, with the final comma trimmed.
			var badPatterns = "The following file patterns are invalid regular expressions:";

			foreach (var pattern in badFileIncludePatterns)
			{
				badPatterns += $"\n'{pattern}',";
			}

			foreach (var pattern in badFileExcludePatterns)
			{
				badPatterns += $"\n'{pattern}',";
			}

			badPatterns = badPatterns.TrimEnd(',');
			throw new ValidationException(badPatterns);
		}
	}
}

/*
 * Holds the settings of the "Build Completed" trigger, which starts a build when another
 * configuration's build finishes. The attributes lay out the editor's groups and hide dependent
 * options until their parent checkbox is on. BuildCompletedTriggerHelper reads TriggerOn, the
 * promotion flags and RepoAutoBranchMatches to decide whether the trigger fires and which branches
 * and revisions the new build uses. Loaded fills in the two nullable flags when stored settings
 * lack them, so the helper's null-as-false fallback normally does not apply.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.API.Triggers.GetterTypes;
using System;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    [Serializable]
    [PlugIn("Other", "Build Completed", HelpUrlKey = "BuildCompletedTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("Build Completed", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Artifacts", 3)]

    public class BuildCompletedTriggerPlugIn : TriggerPlugIn
    {
        /// <summary>
        /// The configuration whose builds are watched. GetDescription turns it into a full name
        /// through the description context.
        /// </summary>
        [PlugInProperty("Trigger", "Configuration", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(ConfigurationPropertyValueOptionsGetterType))]
        public Guid ConfigurationId { get; set; }

        [Obsolete("Never used")]
        public bool TriggerOnlyOnSuccess { get; set; }

        /// <summary>
        /// Chooses between OnSuccess, OnFailure and OnEither. The helper also lets a cancelled
        /// promotion match OnSuccess and OnFailure when TriggerWhenStagePromotionTimesOut is on.
        /// </summary>
        [PlugInProperty("Trigger", "Only Trigger When", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
        public TriggerOn TriggerOn { get; set; }

        /// <summary>
        /// When false, a build entering StagePendingPromotion never fires this trigger. Only its
        /// final completion can.
        /// </summary>
        [PlugInProperty("Trigger", "Trigger when build awaits stage promotion", Type = PlugInPropertyType.Boolean)]
        public bool TriggerWhenBuildAwaitsPromotion { get; set; }

        /// <summary>
        /// This is nullable so Loaded can tell when it was never stored. Loaded then sets it to
        /// true, even though the editor default shown here is False. When false, the trigger fires
        /// at most once per promotion cycle of a build.
        /// </summary>
        [PlugInProperty("Trigger", "Allow multiple trigger events", Default = "False", Description = "Allow the trigger to run each time the build awaits promotion and when the build completes.", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("TriggerWhenBuildAwaitsPromotion", PlugInRuleOperator.EqualTo, "true")]
        public bool? AllowMultipleTriggerEvents { get; set; }

        /// <summary>
        /// Left null, Loaded sets it to true unless TriggerOn is OnFailure. For example, a stored
        /// OnSuccess trigger without this value gets true.
        /// </summary>
        [PlugInProperty("Trigger", "Trigger when stage promotion times out or is cancelled", Type = PlugInPropertyType.Boolean)]
        public bool? TriggerWhenStagePromotionTimesOut { get; set; }

        /// <summary>
        /// Validated as zero or a positive integer. It orders builds triggered by the same
        /// configuration event, including who receives transferred locks first.
        /// </summary>
        [PlugInProperty("Trigger", "Priority", Description = "Priority relative to other builds triggered by same configuration event", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default = "0", Validation = PluginValidationType.PositiveIntegerOr0, Group = "Options")]
        public int Priority { get; set; }

        [PlugInProperty("Trigger", "Copy artifacts from triggering build", Type = PlugInPropertyType.Boolean, Group = "Options")]
        public bool CopyArtifactsFromTriggeringBuild { get; set; }

        [PlugInProperty("Trigger", "Transfer any shared resource locks acquired by the triggering build", Type = PlugInPropertyType.Boolean, Group = "Options",
            HoverInformation = "If the triggering build has acquired any shared resource locks, these will be transferred to the triggered build and released once the triggered build has finished.<br/>" +
                               "<br/>" +
                               "If multiple build completed triggers are started from a single configuration, and there are not enough locks available, the locks will be transferred only to the leading triggered build(s) in order of priority.<br/>" +
                               "<br/>" +
                               "Note that shared resources include an option to allow build completed triggers to exceed quotas when transferring locks.")]
        public bool TransferSharedResourceLocksFromTriggeringBuild { get; set; }

        [PlugInProperty("Trigger", "Convert write locks from triggering build to read locks on triggered build", Type = PlugInPropertyType.Boolean, Group = "Options")]
        [VisibilityRule("TransferSharedResourceLocksFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public bool ConvertWriteLocksToReadLocks { get; set; }

        [PlugInProperty("Trigger", "Fail trigger with warning if no shared resource locks are available", Type = PlugInPropertyType.Boolean, Group = "Options")]
        [VisibilityRule("TransferSharedResourceLocksFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public bool FailIfNoLocksAvailable { get; set; }

        /// <summary>
        /// Patterns are relative to the triggering build's workspace, and a leading "-" excludes
        /// matches. The default "**" applies until the user changes it.
        /// </summary>
        [PlugInProperty("Trigger", "Artifact File Patterns", Type = PlugInPropertyType.Memo, Description = "Patterns matching files in the triggering build workspace. Expressions expand in the context of the triggering build. Prefix with - to exclude files.", Expandable = true, Patternable = true, Default = "**", Group = "Artifacts")]
        [VisibilityRule("CopyArtifactsFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public string[] FilePatterns { get; set; }

        [PlugInProperty("Trigger", "Destination Folder", Description = "A folder relative to the triggered build workspace. Expressions expand in the context of the triggered build. Leave blank to copy artifacts to the root of workspace folder.", Expandable = true, Type = PlugInPropertyType.Text, Group = "Artifacts")]
        [VisibilityRule("CopyArtifactsFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public string DestinationFolder { get; set; }
        [PlugInProperty("Trigger", "Only copy files registered with the triggering build as artifacts ", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Artifacts")]
        [VisibilityRule("CopyArtifactsFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public bool OnlyCopyFilesRegisteredAsArtifacts { get; set; }

        [PlugInProperty("Trigger", "Preserve directory structure when copying artifacts", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Artifacts")]
        [VisibilityRule("CopyArtifactsFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public bool PreserveDirectoryStructure { get; set; }

        [PlugInProperty("Trigger", "Log copied artifact files", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Artifacts")]
        [VisibilityRule("CopyArtifactsFromTriggeringBuild", PlugInRuleOperator.EqualTo, "true")]
        public bool LogCopiedFiles { get; set; }

        /// <summary>
        /// Hidden from the editor. It stores the JSON array of repository id and mode pairs
        /// (Ignore, Branch or Revision) that AutoMatchBranches parses. A blank value disables
        /// branch matching.
        /// </summary>
        [PlugInProperty("Trigger", "RepoAutoBranchMatches", Type = PlugInPropertyType.Hidden)]
        public string RepoAutoBranchMatches { get; set; }

        /// <summary>
        /// Reports that this trigger does not execute asynchronously.
        /// </summary>
        public override bool ExecuteAsynchronously => false;

        /// <summary>
        /// Example: with TriggerOn set to OnFailure and configuration "App / CI", the result is
        /// "Trigger build when configuration 'App / CI' is completed with failures". OnEither adds
        /// no suffix.
        /// </summary>
        public override string GetDescription(ITriggerDescriptionContext context)
        {
            string configurationName = context.GetFullConfigurationName(ConfigurationId);

            var successString = String.Empty;
            if (TriggerOn == TriggerOn.OnFailure)
            {
                successString = " with failures";
            }
            else if (TriggerOn == TriggerOn.OnSuccess)
            {
                successString = " successfully";
            }

            return "Trigger build when configuration '" + configurationName + "' is completed" + successString;
        }

        public override string Name
        {
            get { return "Build Completed Trigger"; }
        }

        /// <summary>
        /// The base handling runs first. Then only missing nullable flags are filled, so values the
        /// user saved are kept. TriggerOn is read here, so it must already hold its loaded value.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
            base.Loaded(deserialized);

            if (!TriggerWhenStagePromotionTimesOut.HasValue)
            {
                TriggerWhenStagePromotionTimesOut = TriggerOn != TriggerOn.OnFailure;
            }

            if (!AllowMultipleTriggerEvents.HasValue)
            {
                AllowMultipleTriggerEvents = true;
            }
        }
    }
}

/*
 * Removes tags from the current build on the server, either every tag or a list the user enters.
 * Each message that comes back from the server is copied to the build log. Warnings set the
 * context's HasWarnings flag. When TreatFailureAsWarning is set, server errors, failed results and
 * thrown exceptions are all downgraded to warnings, and the step still reports success.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using System.Runtime.Serialization;
using Continua.Stepping.Common;
using System;

namespace Continua.Modules.Builds.Actions
{
    [PlugIn("Miscellaneous", "Remove Build Tag", DefaultInstanceName = "Remove Build Tag [${RemovedName}]", HelpUrlKey = "RemoveBuildTagActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    public class RemoveBuildTagAction : BuildAction
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Tags", "Remove all tags", Order = 1, Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool RemoveAllTags { get; set; }

        /// <summary>
        /// Shown only while RemoveAllTags is false.
        /// </summary>
        [PlugInProperty("Tags", "Tags", Order = 2, Type = PlugInPropertyType.Memo, MaxLength = 10240, Expandable = true, IsRequired = true, Description = "Enter tags separated by a space. New lines are not required between tags.", PlaceHolderText = "")]
        [VisibilityRule("RemoveAllTags", PlugInRuleOperator.EqualTo, "false")]
        [DataMember(Order = 2)]
        public string[] Tags { get; set; }

        /// <summary>
        /// Hidden value used by DefaultInstanceName. A rule fills it with "Remove All Tags" when
        /// all tags are removed, and otherwise with the Tags field.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Tags", "Removed Name", Order = 3, Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("RemoveAllTags", PlugInRuleOperator.EqualTo, "true", ValueIfTrue = "Remove All Tags", FieldIfFalse = "Tags")]
        public string RemovedName { get; set; }

        [DataMember]
        [PlugInProperty("Options", "Treat failure as warning", Order = 4, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to continue build on failure marking the action with a warning status.")]
        public virtual bool TreatFailureAsWarning { get; set; }

        /// <summary>
        /// Overridden only to show the base flag in the Options group, with a default of False.
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Order = 5, Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        public override bool Execute(IBuildSteppingContext context)
        {
            // Logs the chosen mode before any server call, so the setting appears in the log even
            // if the removal throws.
            context.SendLogMessage(new Message(MessageStatusType.Success, string.Format("Remove all tags: {0}", RemoveAllTags)), true);

            try
            {
                ServerActionResult serverActionResult;

                if (RemoveAllTags)
                {
                    serverActionResult = context.UnregisterBuildTags(null, true, true);
                }
                else
                {
                    // Each line may hold several tags, so entries are joined and split again on
                    // spaces, dropping empty pieces; e.g. ["a b", "c"] becomes "a b c" and then
                    // ["a", "b", "c"].
                    var tags = context.ExpandSafeStrings(Tags, "Tags");


                    var tagString = string.Join(" ", tags);

                    // If the joined text is empty, the expanded array is passed on unchanged
                    // rather than split.
                    if (!string.IsNullOrEmpty(tagString))
                    {
                        tags = tagString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    }

                    serverActionResult = context.UnregisterBuildTags(tags);
                }

                foreach (var message in serverActionResult.Messages)
                {
                    // With TreatFailureAsWarning, each server error is logged as a warning
                    // prefixed "Warning: ". All other messages are relayed as they are, and a
                    // warning message sets HasWarnings.
                    if (TreatFailureAsWarning && message.MessageType == MessageStatusType.Error)
                    {
                        context.HasWarnings = true;
                        context.SendLogMessage(new Message(MessageStatusType.Warning, "Warning: " + message.Text), false);
                    }
                    else
                    {
                        if (message.MessageType == MessageStatusType.Warning)
                        {
                            context.HasWarnings = true;
                        }
                        context.SendLogMessage(message, false);
                    }
                }

                // A failed result still counts as success here, but the build is marked as having
                // warnings.
                if (TreatFailureAsWarning && !serverActionResult.Success)
                {
                    context.HasWarnings = true;
                    return true;
                }

                return serverActionResult.Success;
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown. The return value equals
                // TreatFailureAsWarning, so the step fails only when that flag is off.
                MessageStatusType type = TreatFailureAsWarning ? MessageStatusType.Warning : MessageStatusType.Error;
                string message = TreatFailureAsWarning ? "Warning: " + ex.Message : "Error: " + ex.Message;

                context.SendLogMessage(new Message(type, message), false);

                if (TreatFailureAsWarning)
                {
                    context.HasWarnings = true;
                }

                return TreatFailureAsWarning;
            }
        }
    }
}

/*
 * Attaches tags to the running build through the stepping context, either appending them to the
 * build's tags or overwriting them. Execute expands the configured tags, splits them again on
 * spaces, registers them, passes each returned message on to the log, and returns whether the
 * action succeeded. With TreatFailureAsWarning set, error messages, an unsuccessful registration
 * and any thrown exception are turned into warnings instead. In those cases the context's warning
 * flag is set and the action reports success.
 */
namespace Continua.Modules.Builds.Actions
{
    using Continua.Stepping.Common;

    using System;
    using System.Runtime.Serialization;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Modules.Builds.Properties;

    [DataContract]
    [PlugIn("Miscellaneous", "Tag Build",
        DefaultInstanceName = "Tag Build [${Tags}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", HelpUrlKey = "TagBuildActionHelp")]
    public class TagBuildAction : BuildAction
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Tags", "Tags", Order = 1, Type = PlugInPropertyType.Text,
            MaxLength = 10240, Expandable = true, IsRequired = true, PlaceHolderText = "",
            Description = "Enter tags separated by a space. New lines are not required between tags.")]
        public string[] Tags { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Behaviour", "Append to tags", Order = 2, Type = PlugInPropertyType.Boolean,
            Description = "Deselect to overwrite.", Default = "True")]
        public bool AppendTags { get; set; }

        [DataMember]
        [PlugInProperty("Options", "Treat failure as warning", Order = 3,
            Type = PlugInPropertyType.Boolean,
            Description = "Tick to continue build on failure marking the action with a warning status.",
            Default = "False")]
        public virtual bool TreatFailureAsWarning { get; set; }

        [PlugInProperty("Options", "Ignore warnings", Order = 4, Type = PlugInPropertyType.Boolean,
            Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        public override bool Execute(IBuildSteppingContext context)
        {
            try
            {
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    $"Append to tags: {AppendTags}"));

                // Expansion can turn one entry into several space-separated words; joining and
                // then splitting makes each word its own tag.
                var expandedTags = context.ExpandSafeStrings(Tags, "Tags");
                var tagsAsString = string.Join(" ", expandedTags);

                // Example: ["a b", "c"] joins to "a b c" and splits into ["a", "b", "c"], with
                // empty pieces dropped. If the joined text is empty, the expanded array goes on
                // unchanged.
                if (!string.IsNullOrEmpty(tagsAsString))
                {
                    expandedTags = tagsAsString.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                }
                
                var result = context.RegisterBuildTags(expandedTags, AppendTags);

                foreach (var message in result.Messages)
                {
                    // An error becomes a logged warning only when the option is set. Any other
                    // message is logged as returned, and a warning also sets HasWarnings.
                    if (TreatFailureAsWarning && message.MessageType == MessageStatusType.Error)
                    {
                        context.HasWarnings = true;
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Warning: {message.Text}"));
                    }
                    else
                    {
                        if (message.MessageType == MessageStatusType.Warning)
                            context.HasWarnings = true;

                        context.SendLogMessage(message);
                    }
                }

                if (result.Success)
                {
                    // Uses the singular label only when exactly one tag was registered.
                    var tagString = expandedTags.Length == 1 ? "Tag" : "Tags";

                    context.SendLogMessage(new Message(MessageStatusType.Information, $"{tagString}: {string.Join(" ", expandedTags)}"));

                    return true;
                }
                else
                {
                    // A failed registration counts as success with warnings. No further message is
                    // logged here beyond the ones already passed on.
                    if (TreatFailureAsWarning)
                    {
                        context.HasWarnings = true;
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches any exception from the try block, including those from expansion or
                // registration. The message prefix and type follow the option, and the return
                // value equals it.
                var messageType = TreatFailureAsWarning ? MessageStatusType.Warning : MessageStatusType.Error;
                var message = TreatFailureAsWarning ? $"Warning: {ex.Message}" : $"Error: {ex.Message}";

                context.SendLogMessage(new Message(messageType, message));

                if (TreatFailureAsWarning)
                    context.HasWarnings = true;

                return TreatFailureAsWarning;
            }
        }
    }
}

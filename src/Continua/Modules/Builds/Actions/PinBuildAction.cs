using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Pins a build with a comment
    /// </summary>
    [PlugIn("Miscellaneous", "Pin Build", DefaultInstanceName = "Pin Build [${Comment}]", HelpUrlKey = "PinBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    public class PinBuildAction : BuildAction
    {
        /// <summary>
        /// Text of comment to include with pin
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Comment", "Comment", Order = 1, Type = PlugInPropertyType.Memo, Size = 2,
            MaxLength = 256, Expandable = true,
            Description = "Enter the pin comment here.", PlaceHolderText = "")]
        public string[] Comment { get; set; }

        /// <summary>
        /// Append the supplied comment to any prior comment, or overwrite the prior comment
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Comment", "Append to any previous pin comment", Order = 2, Type = PlugInPropertyType.Boolean, Default = "True", Description = "Deselect to overwrite.")]
        public bool AppendComment { get; set; }

        /// <summary>
        /// If pinning the build fails it will mark the build as successful status and the build will continue and complete.
        /// This is useful for cases where users don't uniformly have permissions to pin builds but pinning builds would otherwise give useful comments.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Treat failure as warning", Order = 3, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to continue build on failure marking the action with a warning status.")]
        public virtual bool TreatFailureAsWarning { get; set; }

        /// <summary>
        /// Do not flag this action warnings for purposes of affecting parent action or overall build status
        /// E.g., Stepping may trigger warnings that don't translate to project definition issues
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Order = 4, Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        /// <summary>
        /// Pins the running build. With TreatFailureAsWarning set, both a failed result and an
        /// exception return true with the warning flag set; otherwise a failure returns false.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            try
            {
                // Expand properties of build
                string[] commentArray = context.ExpandSafeStrings(Comment, nameof(this.Comment));
                // Each comment line becomes a separate line in the single pin comment.
                string comment = string.Join(Environment.NewLine, commentArray);

                ServerActionResult result = context.RegisterBuildPin(comment, AppendComment);

                foreach (Message message in result.Messages)
                {
                    // Report errors as warnings when failures are treated as warnings
                    if ((TreatFailureAsWarning) && (message.MessageType == MessageStatusType.Error))
                    {
                        context.HasWarnings = true;
                        context.SendLogMessage(new Message(MessageStatusType.Warning, "Warning: " + message.Text));
                    }
                    else
                    {
                        // Warnings from the server set the warning flag even when the pin
                        // succeeds.
                        if (message.MessageType == MessageStatusType.Warning)
                        {
                            context.HasWarnings = true;
                        }

                        context.SendLogMessage(message);
                    }
                }

                // Did the action succeed?
                if (TreatFailureAsWarning && !result.Success)
                {
                    context.HasWarnings = true;
                    return true;
                }
                else
                {
                    return result.Success;
                }
            }
            catch (Exception ex)
            {
                MessageStatusType statusType = TreatFailureAsWarning ? MessageStatusType.Warning : MessageStatusType.Error;
                string exceptionMessage = (TreatFailureAsWarning ? "Warning: " : "Error: ") + ex.Message;

                context.SendLogMessage(new Message(statusType, exceptionMessage));

                if (TreatFailureAsWarning)
                {
                    context.HasWarnings = true;
                }

                return TreatFailureAsWarning;
            }
        }
    }
}

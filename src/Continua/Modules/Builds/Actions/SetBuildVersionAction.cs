/*
 * Sets the job's build version from an expanded expression, passing the text to the stepping
 * context and relaying every message it returns. When TreatFailureAsWarning is set, error
 * messages, an unsuccessful response and any thrown exception are all downgraded to warnings, and
 * the action still returns success. Otherwise the result is the response's success flag, or false
 * on an exception.
 */
using System;
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Sets the Continua CI job version to the specified value.
    /// </summary>
    [DataContract]
    [PlugIn("Miscellaneous", "Set Build Version", DefaultInstanceName = "Set Build Version [${Value}]",
        HelpUrlKey = @"SetBuildVersionActionHelp", HelpUrlResource = @"Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Set Build Version", 1)]
    public class SetBuildVersionAction : BuildAction
    {
        #region --- Properties ---
        #region --- Group Set Build Version ---
        [DataMember(Order = 1)]
        [PlugInProperty("Value", "Value", Type = PlugInPropertyType.Text, Order = 1, Expandable = true, IsRequired = true, Description = "Enter an expression which evaluates to the build version.", PlaceHolderText = "")]
        public string Value { get; set; }

        /// <summary>
        /// Makes every failure path in Execute log a warning, set HasWarnings and return true.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Treat failure as warning", Order=2, Type = PlugInPropertyType.Boolean, Default="False", Description="Tick to continue build on failure marking the action with a warning status.")]
        public virtual bool TreatFailureAsWarning { get; set; }

        [PlugInProperty("Options", "Ignore warnings", Order = 3, Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }
        #endregion
        #endregion

        #region --- Methods ---
        public override bool Execute(IBuildSteppingContext context)
        {
            try
            {
                var buildVersionString = context.ExpandSafeString(Value, "Value");

                var response = context.SetBuildVersionString(buildVersionString);

                // Errors become warnings only under TreatFailureAsWarning; warnings from the
                // context always mark the step as having warnings.
                foreach (var message in response.Messages)
                {
                    if (TreatFailureAsWarning && message.MessageType == MessageStatusType.Error)
                    {
                        context.HasWarnings = true;
                        context.SendLogMessage(new Message(MessageStatusType.Warning,
                            "Warning: " + message.Text, true));
                    }
                    else
                    {
                        if (message.MessageType == MessageStatusType.Warning)
                            context.HasWarnings = true;
                        context.SendLogMessage(message);
                    }
                }

                // If response indicates failure and warnings are required then treat as warning and return result as success.
                if (TreatFailureAsWarning && !response.Success)
                {
                    // Sets HasWarnings even when the failed response carried no error message to
                    // convert.
                    context.HasWarnings = true;
                    return true;
                }

                return response.Success;
            }
            catch(Exception e)
            {
                // Any exception from expansion or the version update lands here; the result
                // follows TreatFailureAsWarning, so without it the action fails.
                var type = TreatFailureAsWarning ? MessageStatusType.Warning : MessageStatusType.Error;
                var msg = TreatFailureAsWarning ? "Warning: " + e.Message : "Error: " + e.Message;
                context.SendLogMessage(new Message(type, msg, true));
                if (TreatFailureAsWarning) context.HasWarnings = true;

                return TreatFailureAsWarning;
            }
        }
        #endregion
    }
}

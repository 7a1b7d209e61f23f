/*
 * A build action that asks the build context to remove the build's pin and relays the returned
 * messages to the log. When TreatFailureAsWarning is set, error messages, an unsuccessful result
 * and any thrown exception are all turned into warnings, and Execute returns true so the build
 * carries on.
 */
namespace Continua.Modules.Builds.Actions
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Metrics;
    using Continua.Stepping.Common;

    #endregion

    /// <summary>
    /// An action for un-pinning a build
    /// </summary>
    [DataContract]
    [PlugIn("Miscellaneous", "Unpin Build", DefaultInstanceName = "Unpin Build", HelpUrlKey = "UnpinBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    public class UnpinBuildAction : BuildAction
    {
        /// <summary>
        /// Serialized through DataMember and shown as a checkbox that defaults to false; it drives
        /// every branch in Execute.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options", "Treat failure as warning", Order = 1, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to continue build on failure marking the action with a warning status.")]
        public virtual bool TreatFailureAsWarning { get; set; }


        /// <summary>
        /// Overridden here to attach the plug-in property attribute, so the option appears in the
        /// Options group.
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Order = 2, Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }


        #region Overrides

        /// <summary>
        /// When implemented by a derived class performs the work of this function and returns a success status.
        /// </summary>
        /// <param name="context">The build execution context.</param>
        /// <returns><see langword="true" /> if succeeded, <see langword="false" /> if failed.</returns>
        public override bool Execute(IBuildSteppingContext context)
        {
            try
            {
                // do the un-pin request
                var r= context.UnregisterBuildPin(true);

                // process messages on the result
                foreach (var message in r.Messages)
                {
                    // With TreatFailureAsWarning set, each error message is re-sent as a warning
                    // with a "Warning: " prefix. All other messages are forwarded unchanged, and
                    // warning messages set HasWarnings.
                    if (this.TreatFailureAsWarning && message.MessageType == MessageStatusType.Error)
                    {
                        context.HasWarnings = true;
                        context.SendLogMessage(new Message(MessageStatusType.Warning, "Warning: " + message.Text, true));
                    }
                    else
                    {
                        if (message.MessageType == MessageStatusType.Warning)
                            context.HasWarnings = true;
                        context.SendLogMessage(message);
                    }
                }

                // Check result for success
                if (this.TreatFailureAsWarning && !r.Success)
                {
                    // A failed unpin is reported as success with warnings, so the build is not
                    // stopped.
                    context.HasWarnings = true;
                    return true;
                }
                else
                    return r.Success;
            }
            catch (Exception ex)
            {
                // Exceptions get the same treatment as failures: logged as a warning and returning
                // true when TreatFailureAsWarning is set, otherwise logged as an error and
                // returning false.
                var messageType = this.TreatFailureAsWarning ? MessageStatusType.Warning : MessageStatusType.Error;
                var messageText = this.TreatFailureAsWarning ? "Warning: " + ex.Message : "Error: " + ex.Message;
                context.SendLogMessage(new Message(messageType, messageText, true));
                if (this.TreatFailureAsWarning)
                    context.HasWarnings = true;
                return this.TreatFailureAsWarning ? true:false;
            }
        }

        #endregion
    }
}

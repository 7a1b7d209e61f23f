/*
 * Sets the build's version string from an expression. Value is expanded through the stepping
 * context and the result is handed to SetBuildVersionString.
 */
using System;
using Continua.Stepping.Language;
using System.Runtime.Serialization;
using Continua.Communication;
using Continua.Reports;
using Continua.Resources;
using Continua.Common;
using Continua.Common.Stepping;
using Continua.Properties;
using Continua.Shared.Validation;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Services;
using Continua.Stepping;
using Continua.API.PlugIns;
using Continua.Stepping.Annotations;






namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("Miscellaneous", "Set Build Version", HelpUrlKey = "SetBuildVersionActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    public class SetBuildVersionAction : Common.Stepping.Action, IRemote, IExecutable<IBuildSteppingContext>
    {

        [PlugInProperty("Value", "Value", Type = PlugInPropertyType.String, Expandable = true, Description = "Enter Build Version Expression", PlaceHolderText = "")]
        [DataMember(Order = 1)]
        public string Value { get; set; }


        public bool Execute(IBuildSteppingContext context)
        {
            try
            {
                // Expansion sits inside the try, so a failing expression is logged and fails the
                // step, just like a failing version update.
                string val = context.ExpandQueries(Value, true);
                context.SetBuildVersionString(val);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the step returns false instead of
                // letting the exception escape to the caller.
                context.SendLogMessage(new Common.Stepping.Message(MessageStatusType.Error, ex.Message));
                return false;
            }

            return true;
        }
    }
}

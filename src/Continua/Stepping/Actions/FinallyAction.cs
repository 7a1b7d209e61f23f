/*
 * Marks a block of child actions that runs whatever came before it, including after a failure or a
 * stop request. Unlike a catch block, it leaves the error marked as not handled.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "Finally", Order = 5, DefaultInstanceName = "Finally", HelpUrlKey = "FinallyActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class FinallyAction : Action, IParent, IErrorHandler, IStopRequestOverrider
    {
        /// <summary>
        /// Ignores all three inputs, so the child actions run whether the previous step passed,
        /// failed or was stopped.
        /// </summary>
        public bool DoExecute(bool previousResult, bool stopRequested, bool treatStopFailureResultAsError)
        {
            return true;
        }

        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// Returning false keeps the earlier error in force after the children have run.
        /// </summary>
        public bool Handled
        {
            get
            {
                //No, the exception has NOT been handled.
                return false;
            }
        }

        public bool ControlsExecution
        {
            get { return false; }
        }

        /// <summary>
        /// Indicates whether the Stepping engine received a Stop() request.
        /// </summary>
        public bool StopRequested { get; set; }
    }
}

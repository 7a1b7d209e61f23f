using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "Catch", Order = 4, DefaultInstanceName = "Catch", HelpUrlKey = "CatchActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class CatchAction : Action, IParent,  IErrorHandler, IStopRequestOverrider
    {
        /// <summary>
        /// Runs only after a failure; when a stop was requested, only if stop failures count as
        /// errors.
        /// </summary>
        public bool DoExecute(bool previousResult, bool stopRequested, bool treatStopFailureResultAsError)
        {
            return !previousResult && (!stopRequested || treatStopFailureResultAsError);
        }

        /// <summary>
        /// True marks the error as handled, so it is not raised again after the children run.
        /// </summary>
        public bool Handled
        {
            get
            {
                //Yes, the exception has been handled, there's no need to throw it again.
                return true;
            }
        }

        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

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

using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "Else", DefaultInstanceName = "Else", Order = 1, HelpUrlKey = "ElseActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class ElseAction : Action, IConditional<ISteppingContext>, IConditionalMarker, IParent
    {
        /// <summary>
        /// Runs only right after a conditional marker that either never ran or ran once with a false
        /// condition (which the engine records as Skipped).
        /// </summary>
        public bool CanContinue(ISteppingContext context)
        {
            //Else can only continue IF the previous action was a condition and it was false

            return Previous != null && Previous is IConditionalMarker && (!Previous.History.Any() || (Previous.History.Count() == 1 && Previous.History.First().Result == SteppingActionResult.Skipped));
        }

        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

        public bool ControlsExecution
        {
            get { return false; }
        }
    }
}

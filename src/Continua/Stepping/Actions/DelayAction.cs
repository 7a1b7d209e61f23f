/*
 * Pauses the build for a set number of seconds, but wakes early when the engine signals a stop.
 * The result reports whether the pause ran without a stop request.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Miscellaneous", "Delay", DefaultInstanceName = "Delay [${Seconds|60}s]", HelpUrlKey = "DelayActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class DelayAction : Action, IExecutable<ISteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Behavior", Default = "60", IsRequired = true, Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger)]
        public int Seconds { get; set; }
        public bool Execute(ISteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, "Delaying build for {0} seconds.", Seconds));

            // Waiting on the stop handle, not sleeping, lets a stop request end the delay at once.
            context.StopWaitHandle.WaitOne(Seconds * 1000);

            // A stop during or before the wait turns the delay into a failed step.
            return !context.StopRequested;
        }
    }
}

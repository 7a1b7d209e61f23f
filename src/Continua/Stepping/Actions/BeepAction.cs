/*
 * Plays a tone through the console speaker for a set time. Execute logs the frequency and
 * duration, then plays the tone and always returns true.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Miscellaneous", "Beep", DefaultInstanceName = "Beep [${Seconds|2}s @ ${Hertz|800}Hz]")]
    public class BeepAction : Action, IExecutable<ISteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Behaviour", Default = "800", Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger)]
        public int Hertz { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Behaviour", Default = "2", Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger)]
        public int Seconds { get; set; }
        public bool Execute(ISteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, "Playing a tone at {0}Hz for {1} seconds.", Hertz, Seconds));
            // Seconds is converted to milliseconds; Console.Beep throws if Hertz is outside 37 to
            // 32767.
            System.Console.Beep(Hertz, Seconds * 1000);
            return true;
        }
    }
}

/*
 * Action that ActionSerializer binds in place of any type name it does not know. It keeps
 * FirstChild, so the children of the missing action still load.
 */
using Continua.API.PlugIns;
using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [Serializable]
    [DataContract]
    [PlugIn("Miscellaneous", "Placeholder", Deprecated = true)]
    public class PlaceholderAction : Common.Action, IExecutable<ISteppingContext>, IParent
    {
        /// <summary>
        /// Running it logs an error, stops the context and returns false.
        /// </summary>
        public bool Execute(ISteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "This action has been inserted as a placeholder for an existing action that can no longer be found. Please update the stage.", true), false);
            context.Stop();
            return false;
        }

        [DataMember(Order = 1)]
        public Common.Action FirstChild { get; set; }

        public bool ControlsExecution => false;
    }
}

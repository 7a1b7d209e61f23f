using Continua.API.PlugIns;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Stepping.Actions
{
    /// <summary>
    /// Step to group other steps.
    /// </summary>
    [PlugIn("Flow Control", "Group", Order = 7, DefaultInstanceName = "Group", HelpUrlKey = "GroupActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    [DataContract]
    public class GroupAction : Action, IParent
    {
        /// <summary>
        /// Parameterless constructor used for data-contract deserialisation and plug-in creation.
        /// </summary>
        public GroupAction()
        {
        }

        /// <summary>
        /// Head of the grouped child steps; the group adds no condition or iteration of its own.
        /// </summary>
        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// Does the action control the execution of other actions?
        /// </summary>
        public bool ControlsExecution => false;
    }
}

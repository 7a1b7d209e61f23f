/*
 * Runs as a flow-control step that asks the build context to stop the chosen Target and reports
 * whether that stop counts as success; the designer shows the As Success box only when Target is
 * Stage.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.BuildWorking;
using Continua.Modules.Builds.Resources;
using Continua.Common.Stepping;
using Continua.Resources;
using Continua.API.PlugIns;
using Continua.Stepping;
using Continua.Stepping.Actions;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [System.Runtime.Serialization.DataContract]
    [PlugIn("Flow Control", "Stop", Order = 6, HelpUrlKey = "StopActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class StopAction : Continua.Common.Stepping.Action, IExecutable<IBuildSteppingContext>
    {
        [PlugInProperty("Behaviour", "Stop", Type = PlugInPropertyType.List, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [System.Runtime.Serialization.DataMember(Order = 1)]
        public StopTarget Target { get; set; }

        [PlugInProperty("Behaviour", "As Success", Type = PlugInPropertyType.CheckBox)]
        [VisibilityRule("Target", PlugInRuleOperator.Is, "Stage")]
        [System.Runtime.Serialization.DataMember(Order = 2)]
        public bool Result { get; set; }

        public bool Execute(IBuildSteppingContext context)
        {
            context.Stop(Target);
            // Stopping the whole build always returns true; for any other target the result comes
            // from Result, so a stage stop with the box unticked returns false.
            return (Target == StopTarget.Build || Result);
        }

        public IEnumerable<string> GetRequirements()
        {
            return new string[0];
        }
    }
}

/*
 * Stops either the current stage or the whole build, choosing from one combined target-and-result
 * setting. On load it converts older configurations, which stored target and result as two
 * separate nullable fields, into that combined value, and it remaps the stage-and-build failure
 * value to stage failure. Execute logs the setting, asks the stepping context to stop the stage or
 * the build, and returns true only for the success variants.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Properties;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "Stop",
        DefaultInstanceName = "Stop [${TargetAndResult}]", Order = 6,
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", HelpUrlKey = "StopActionHelp")]
    public class StopAction : BuildAction
    {
        /// <summary>
        /// Null until the property is first read or set; the getter fills it from TargetAndResult
        /// on first read.
        /// </summary>
        private bool? _treatFailureAsError;

        public override void Loaded(bool deserialized)
        {
            base.Loaded(deserialized);

            // Fixup for older build configuration compatibility
            if (Target != null && Result != null)
            {
                // Target Stage with Result true gives StageAsSuccess, and Stage with false gives
                // StageAsFailure. Any other target gives BuildAsFailure whatever Result holds.
                TargetAndResult = Target == StopTarget.Stage
                    ? Result == true
                        ? StopActionTargetAndResult.StageAsSuccess
                        : StopActionTargetAndResult.StageAsFailure
                    : StopActionTargetAndResult.BuildAsFailure;

                // Clearing both fields stops this conversion from running again on later loads,
                // because the condition needs both to be non-null.
                Target = null;
                Result = null;
            }

            // Runs after the conversion, so both stored and converted settings end up on a value
            // that the selection list still offers; that display name is excluded from the
            // options.
            if (TargetAndResult == StopActionTargetAndResult.StageAndBuildAsFailure)
            {
                TargetAndResult = StopActionTargetAndResult.StageAsFailure;
            }
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Behaviour", "Stop",
            Description = "Note that stopping stage as success or failure will allow the stage gate to be evaluated. If the gate conditions are met, any subsequent stages will run.",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            ValueOptionsGetterExcludeDisplayNames = "Stage And Build As Failure")]
        public StopActionTargetAndResult TargetAndResult { get; set; }

        /// <summary>
        /// Read only for older data: Loaded converts it into TargetAndResult and then sets it to
        /// null.
        /// </summary>
        [DataMember(Order = 2)] public StopTarget? Target { get; set; }

        [DataMember(Order = 3)] public bool? Result { get; set; }

        [PlugInProperty("Options", "Ignore warnings", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Treat failure as error",
            Description = "If the action is within a Try block, then this option will result in the execution of the actions in a following Catch block before stopping.",
            Type = PlugInPropertyType.Boolean,
            Default = "False")]
        [VisibilityRule("TargetAndResult", PlugInRuleOperator.In, "BuildAsFailure, StageAsFailure")]
        public bool TreatFailureAsError
        {
            // Defaults to true for any failure variant and false for a success variant. The result
            // is cached in the field, so a later change to TargetAndResult leaves it as it was
            // unless the setter is used.
            get => _treatFailureAsError ??= TargetAndResult.In(
                StopActionTargetAndResult.BuildAsFailure,
                StopActionTargetAndResult.StageAsFailure,
                StopActionTargetAndResult.StageAndBuildAsFailure);
            set => _treatFailureAsError = value;
        }

        public override bool Execute(IBuildSteppingContext context)
        {
            var targetAndResult = TargetAndResult.ToString().DeCamelCase();

            context.SendLogMessage(new Message(MessageStatusType.Information, $"Stop: {targetAndResult}"));
            // Only the two stage variants stop the stage. BuildAsSuccess, BuildAsFailure and
            // StageAndBuildAsFailure all stop the build.
            var target = TargetAndResult == StopActionTargetAndResult.StageAsSuccess ||
                         TargetAndResult == StopActionTargetAndResult.StageAsFailure
                ? StopTarget.Stage
                : StopTarget.Build;
            context.Stop(target, TreatFailureAsError);
            // The stop has already been requested, and this only sets the action's own outcome:
            // true for BuildAsSuccess or StageAsSuccess, false otherwise.
            return TargetAndResult == StopActionTargetAndResult.BuildAsSuccess ||
                   TargetAndResult == StopActionTargetAndResult.StageAsSuccess;
        }
    }
}

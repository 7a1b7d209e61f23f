/*
 * Decides whether the enclosing loop should be left and reports the decision as the step's boolean
 * result. Execute logs both flags, then, only when Conditional is set, evaluates Left, Operator
 * and Right through the context's TestExpression. It also logs a readable form of the condition
 * and its outcome. Continue is logged but never affects the returned value; it is read elsewhere.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Stepping.Common;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Flow Control", "Exit Loop", DefaultInstanceName = "Exit Loop [Continue: ${Continue}, Conditional: ${Conditional}]", Order = 1, HelpUrlKey = "ExitLoopActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class ExitLoopAction : Action, IExecutable<ISteppingContext>
    {
        /// <summary>
        /// Only logged here; Execute returns the same value whether this is true or false.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Expression", "Continue", Default = "False", Type = PlugInPropertyType.Boolean, Description = "Exit current iteration only. Execution will continue with the next iteration of the current loop.")]
        public bool Continue { get; set; }

        /// <summary>
        /// Shares Order 1 with Continue; both remain data members.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Expression", "Conditional", Default = "False", Type = PlugInPropertyType.Boolean, Description = "Exit only when a specified condition is true.")]
        public bool Conditional { get; set; }
        
        /// <summary>
        /// Required in the UI but read only when Conditional is true, both for evaluation and for
        /// the logged condition.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Expression", "Left", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true)]
        [VisibilityRule("Conditional", PlugInRuleOperator.EqualTo, "True")]
        public string Left { get; set; }

        /// <summary>
        /// Options come from the Operator enum; Exists and DoesNotExist change which other fields
        /// are shown and logged.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Expression", "Operator", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Conditional", PlugInRuleOperator.EqualTo, "True")]
        public Operator Operator { get; set; }
        
        /// <summary>
        /// Hidden for Exists and DoesNotExist, which test Left alone, so a stale value may remain
        /// stored but is not logged for them.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Expression", "Right", Type = PlugInPropertyType.Text, Expandable = true)]
        [VisibilityRule("Conditional", PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule("Operator", PlugInRuleOperator.NotIn, "Exists")]
        [VisibilityRule("Operator", PlugInRuleOperator.NotIn, "DoesNotExist")]
        public string Right { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Expression", "Case-sensitive text comparison", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("Conditional", PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule("Operator", PlugInRuleOperator.NotIn, "Exists")]
        [VisibilityRule("Operator", PlugInRuleOperator.NotIn, "DoesNotExist")]
        public bool CaseSensitive { get; set; }
        /// <summary>
        /// Returns true to exit the loop, or the iteration when Continue is set.
        /// </summary>
        public bool Execute(ISteppingContext context)
        {
            // Both flags are logged on every run, before any expression is evaluated.
            context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Continue: {0}", Continue)));
            context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Conditional: {0}", Conditional)));

            // Unconditional exits skip expression evaluation; Left, Operator and Right are then
            // ignored.
            var exit = !Conditional || context.TestExpression(Left, Operator, Right, CaseSensitive);
            
            // When Conditional is false, exit is already true and nothing more is logged.
            if (Conditional)
            {
                // Holds only the text of the condition for the log; it has no effect on the
                // result.
                string InstanceName;
                // Exists and DoesNotExist take no right operand, so it is left out of the logged
                // condition.
                if (Operator == Operator.Exists || Operator == Operator.DoesNotExist)
                {
                   // E.g. Left "x" with Exists is logged as 'x' Exists.
                   InstanceName = $"'{Left}' {Operator}";
                }
                else
                {
                    // Case sensitivity is logged only for operators that compare two values.
                    context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Case-sensitive text comparision: {0}", CaseSensitive)));
                   // Operands are quoted and the operator's enum name goes between them, so an
                   // empty Right shows as ''.
                   InstanceName = $"'{Left}' {Operator} '{Right}'";
                }

                // The reported value is the same exit value that Execute returns.
                var condition = $"The condition {InstanceName} has been evaluated to {(exit ? "true" : "false")}.";
                context.SendLogMessage(new Message(MessageStatusType.Information, condition));
            }

            return exit;
        }
    }
}

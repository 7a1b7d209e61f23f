/*
 * Evaluates a configured condition by comparing Left with Right through a chosen operator,
 * delegating the test to the stepping context. CanContinue builds a readable form of the condition
 * for the log, asks the context for the result, logs that result and returns it. Exists and
 * DoesNotExist use only Left, so the editor hides Right and the case-sensitivity flag for them.
 */
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Stepping.Actions
{
    /// <summary>
    /// Step which conditions other steps, like an if statement.
    /// </summary>
    [PlugIn("Flow Control", "If", Order = 0, DefaultInstanceName = "If ['${Left}' ${Operator} '${Right}']", HelpUrlKey = "IfActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    [DataContract]
    public class IfAction : Action, IConditional<ISteppingContext>, IParent
    {
        public IfAction()
        {
        }

        public IfAction(string left, Operator @operator, string right)
        {
            Left = left;
            Operator = @operator;
            Right = right;
        }

        /// <summary>
        /// Sets case sensitivity on top of the three-argument constructor. The three-argument form
        /// leaves CaseSensitive false.
        /// </summary>
        public IfAction(string left, Operator @operator, string right, bool caseSensitive)
            : this(left, @operator, right)
        {
            CaseSensitive = caseSensitive;
        }

        public bool CanContinue(ISteppingContext context)
        {
            string condition;
            // Exists and DoesNotExist are unary, so the logged condition leaves Right out, for
            // example "'abc' Exists" instead of "'abc' Equals 'x'".
            if (Operator == Operator.Exists || Operator == Operator.DoesNotExist)
            {
                condition = string.Format("'{0}' {1}", Left, Operator);
            }
            else
            {
                // Case sensitivity is logged only for binary operators, since those are the ones
                // that compare text.
                context.SendLogMessage(new Message(MessageStatusType.Information, string.Format("Case-sensitive text comparison: {0}", CaseSensitive)));
                condition = string.Format("'{0}' {1} '{2}'", Left, Operator, Right);
            }

            // Right and CaseSensitive are passed even for unary operators. The logged condition is
            // built from Left and Right as stored, before this call.
            var result = context.TestExpression(Left, Operator, Right, CaseSensitive);

            context.SendLogMessage(new Message(MessageStatusType.Information, "The condition " + condition + " has been evaluated to " + (result ? "true" : "false") + "."));

            return result;
        }

        public bool ControlsExecution => false;

        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Expression", "Left", Expandable = true, IsRequired = true)]
        public string Left { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Expression", "Operator", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public Operator Operator { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Expression", "Right", Expandable = true)]
        [VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.Exists))]
        [VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.DoesNotExist))]
        public string Right { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Expression", "Case-sensitive text comparison", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.Exists))]
        [VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.DoesNotExist))]
        public bool CaseSensitive { get; set; }
    }
}

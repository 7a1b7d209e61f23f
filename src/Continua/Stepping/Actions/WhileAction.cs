using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
	/// <summary>
	/// An action used by while flow control action.
	/// </summary>
	[DataContract]
	[PlugIn("Flow Control", "While", Order = 2, DefaultInstanceName = "While ['${Left}' ${Operator} '${Right}']", HelpUrlKey = "WhileActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources", Keywords = "iterate")]
	public class WhileAction : Action, IIterable<ISteppingContext>, IParent
	{
		#region Constructors

		/// <summary>
		/// Create an instance of <see cref="WhileAction" />
		/// </summary>
		public WhileAction()
			: base()
		{
		}

		/// <summary>
		/// Create an instance of <see cref="WhileAction" /> with the values provided
		/// </summary>
		/// <param name="left">Left expression used in the condition which needs to be tested/satisfied.</param>
		/// <param name="operator">Operator used in the condition.</param>
		/// <param name="right">Right expression used in the condition to test against.</param>
		public WhileAction(string left, Operator @operator, string right)
		{
			Left = left;
			Operator = @operator;
			Right = right;
		}

		/// <summary>
		/// Create an instance of <see cref="WhileAction" /> with the values provided
		/// </summary>
		/// <param name="left">Left expression used in the condition which needs to be tested/satisfied.</param>
		/// <param name="operator">Operator used in the condition.</param>
		/// <param name="right">Right expression used in the condition to test against.</param>
		/// <param name="caseSensitive">Flag to indicate the case sensitivity of the condition.</param>
		public WhileAction(string left, Operator @operator, string right, bool caseSensitive)
			: this(left, @operator, right)
		{
			CaseSensitive = caseSensitive;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The left expression used in the condition which needs to be tested/satisfied.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Expression", "Left", Expandable = true, IsRequired = true)]
		public string Left { get; set; }

		/// <summary>
		/// The operator used in the condition.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("Expression", "Operator", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public Operator Operator { get; set; }

		/// <summary>
		/// The right expression used in the condition to test against.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Expression", "Right", Expandable = true)]
		[VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.Exists))]
		[VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.DoesNotExist))]
		public string Right { get; set; }

		/// <summary>
		/// The action that is to be executed when this action is chosen.  This action will be a duplicate
		///	of the action selected by the user.
		/// </summary>
		[DataMember(Order = 4)]
		public Action FirstChild { get; set; }

		/// <summary>
		/// Flag to indicate the case sensitivity of the condition.
		/// </summary>
		[DataMember(Order = 5)]
		[PlugInProperty("Expression", "Case-sensitive text comparison", Type = PlugInPropertyType.Boolean)]
		[VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.Exists))]
		[VisibilityRule(nameof(Operator), PlugInRuleOperator.NotEqualTo, nameof(Operator.DoesNotExist))]
		public bool CaseSensitive { get; set; }

		/// <summary>
		/// Whether or not we should log the expanded expression on each iteration.
		/// </summary>
		[DataMember(Order = 5)]
		[PlugInProperty("Expression", "Write the expanded expression to the build log for each iteration", Type = PlugInPropertyType.Boolean, Default = "True")]
		public bool LogExpandedExpression { get; set; }

		#endregion

		#region IIterationAction Members

		/// <summary>
		/// Whether or not the condition test can proceed.
		/// </summary>
		/// <returns>True, if the condition is satisfied; otherwise False.</returns>
		public bool CanContinue(ISteppingContext context)
		{
			// Called with the raw expressions; expansion and comparison are left to the context.
			return context.TestExpression(Left, Operator, Right, CaseSensitive);
		}

		/// <summary>
		/// Computes the iteration text/display name for each iteration.
		/// </summary>
		/// <returns>The iteration text for each iteration.</returns>
		public string GetIterationText(ISteppingContext context)
		{
			try
			{
				// Null iteration text means nothing is written for this iteration.
				if (!LogExpandedExpression)
				{
					return null;
				}

				var left = context.ExpandStringWithMask(Left);

				// Exists and DoesNotExist only use the left side, so Right is neither expanded nor
				// shown.
				if (Operator == Operator.Exists || Operator == Operator.DoesNotExist)
				{
					// Masked values are used so secret variables never reach the build log.
					return string.Format("'{0}' {1}", left.MaskedValue, Operator);
				}

				var right = context.ExpandStringWithMask(Right);

				return string.Format("'{0}' {1} '{2}'", left.MaskedValue, Operator, right.MaskedValue);
			}
			catch (Exception ex)
			{
				// A failure to build display text is returned as text rather than thrown, so
				// logging can never stop the loop.
				return ($"Error getting the current iteration value: {ex.Message}");
			}
		}

		/// <summary>
		/// Whether or not the condition test can proceed to the next iteration.
		/// </summary>
		/// <returns>True, if the condition is satisfied; otherwise False.</returns>
		public bool MoveNext(ISteppingContext context)
		{
			// The condition is re-evaluated before each further pass; the loop ends the first time
			// it is false.
			return CanContinue(context);
		}

		/// <summary>
		/// Assumes no context about the number of iterations.
		/// We don't want to stumble on displaying the exact count in case the condition
		/// fails at some iteration during the process.
		/// </summary>
		public void LogStartMessages(ISteppingContext context)
		{
			context.SendLogMessage(new Message(MessageStatusType.Information, $"Case-sensitive text comparison: {CaseSensitive}", true));
		}

		#endregion

		#region IParent Members

		/// <summary>
		/// Determines if this action controls the execution of the nested actions.
		/// </summary>
		public bool ControlsExecution
		{
			get
			{
				// False means the runner steps through the nested actions itself, driven by
				// CanContinue and MoveNext.
				return false;
			}
		}

		#endregion
	}
}

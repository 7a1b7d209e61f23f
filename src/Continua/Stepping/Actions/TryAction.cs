using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
	/// <summary>
	/// An action used by the Try flow control action.
	/// </summary>
	[DataContract]
	[PlugIn("Flow Control", "Try", Order=3, DefaultInstanceName = "Try", HelpUrlKey = "TryActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
	public class TryAction : Action, IParent
	{
		#region Constructors

		/// <summary>
		/// Create an instance of <see cref="TryAction" />
		/// </summary>
		public TryAction()
			: base()
		{
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The action that is to be executed when this action is executed.  This action will be a duplicate
		///	of the action selected by the user.
		/// </summary>
		[DataMember(Order = 1)]
		public Action FirstChild { get; set; }

		/// <summary>
		/// Determines if this action controls the execution of the nested actions.
		/// </summary>
		public bool ControlsExecution
		{
			// False means the runner, not this action, drives the nested actions starting at
			// FirstChild.
			get
			{
				return false;
			}
		}

		#endregion
	}
}

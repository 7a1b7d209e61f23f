using System;

namespace Continua.Stepping.Common
{
	/// <summary>
	/// Implemented by steppables providing pre-execute actions
	/// </summary>
	public interface IHasPreExecuteActions<in TContext> where TContext : ISteppingContext
	{
		/// <summary>
		/// Get the first pre-execution action.
		/// </summary>
		Action GetFirstPreExecuteAction(TContext context);
	}
}

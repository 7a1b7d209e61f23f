// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Yields the first extra action to run at the given timing relative to the main action.
    /// </summary>
    public interface IHasAdditionalExecuteActions<in TContext>
        where TContext : ISteppingContext
    {
        #region Public Methods

        Action GetFirstAdditionalAction(TContext context, ActionExecutionTiming executionTiming);

        #endregion
    }
}

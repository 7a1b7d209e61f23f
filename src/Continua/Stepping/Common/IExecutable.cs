// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Runs an action; the return value reports success.
    /// </summary>
    public interface IExecutable<in TContext>
        where TContext : ISteppingContext
    {
        #region Public Methods

        bool Execute(TContext context);

        #endregion
    }
}

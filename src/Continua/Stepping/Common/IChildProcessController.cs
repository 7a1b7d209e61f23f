using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Supplies environment variables for child processes started under a context.
    /// </summary>
    public interface IChildProcessController<in TContext>
        where TContext : ISteppingContext
    {
        #region Public Methods

        IDictionary<string, string> GetChildProcessEnvironmentVariables(TContext context);

        #endregion
    }
}

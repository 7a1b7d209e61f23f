// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Decides the outcome after a failure, given the previous result and stop state.
    /// </summary>
    public interface IErrorHandler
    {
        #region Public Methods

        bool DoExecute(bool previousResult, bool stopRequested, bool treatStopFailureResultAsError);

        #endregion

        #region Properties

        bool Handled { get; }

        #endregion
    }
}

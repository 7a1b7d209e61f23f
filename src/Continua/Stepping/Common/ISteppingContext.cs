using System.Threading;
using Continua.Common.Expressions;
using System.Collections.Generic;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    // Added CancellationToken and StopWaitHandle to support cancelling long running operations when the stage is stopped
    public interface ISteppingContext : IExpansionContext, ILoggingContext
    {
        #region Public Methods

        (bool success, List<Message> messages) SetBuildParentVariable(string name, string value, string maskedValue = null, bool appendOrIncrement = false, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, bool skipIfNotDefined = false, bool verbose = false);

        // do not set this to true if you do not know what it is,
        // prevents execution of precommand actions
        bool TreatStopFailureResultAsError { get; }

        /// <summary>
        /// Used to intentionally ignore a Stop signal for expected behavior
        /// </summary>
        bool OverrideStopRequest { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Variables visible to the running stage.
        /// </summary>
        List<VariableInfo> Variables { get; }
        bool StopRequested { get; }
        /// <summary>
        /// StopWaitHandle and CancellationToken let blocking waits end as soon as a stop is
        /// requested.
        /// </summary>
        WaitHandle StopWaitHandle { get; }
        CancellationToken CancellationToken { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Kept as a separate overload because default parameters caused failures through this
        /// interface.
        /// </summary>
        void Stop(); // using default parameters causes failures in the interface                      

        void Stop(bool treatStopFailureResultAsError);

        (bool success, List<Message> messages) SetBuildVariable(string name,
                                                                string value,
                                                                string maskedValue = null,
                                                                bool appendOrIncrement = false,
                                                                string regExPattern = null,
                                                                bool regExIgnoreCase = false,
                                                                bool regExFirstMatchOnly = false,
                                                                bool skipIfNotDefined = false,
                                                                bool verbose = false);

        /// <summary>
        /// Lets callers check a variable before setting it when skipIfNotDefined is in play.
        /// </summary>
        bool VariableExists(string name);

        bool TestExpression(string left, Operator @operator, string right, bool caseSensitive);

        Dictionary<string, string> StageEnvironmentVariables { get; }
        bool HasWarnings { get; set; }
        string BuildFailedMessage { get; set; }
        /// <summary>
        /// Error and warning lists accumulate until ClearErrorAndWarningMessages is called.
        /// </summary>
        List<string> GetLatestErrorMessages();
        List<string> GetLatestWarningMessages();
        void ClearErrorAndWarningMessages();
        #endregion

        /// <summary>
        /// Upper bound on environment variable value length for child processes.
        /// </summary>
        int MaxEnvironmentVariableLength { get; }
    }
}

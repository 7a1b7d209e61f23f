// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    public interface ILoggingContext
    {
        #region Public Methods

        /// <summary>
        /// Returns the status the message was logged with.
        /// </summary>
        MessageStatusType SendLogMessage(string message, 
                                         bool isError, 
                                         bool isWarning, 
                                         string actionName,
                                         bool backSlashesAreEscapedInCustomMessages = true, // Actions should turn off this parameter so they can have the equivalent of missing backslashes in Windows paths
                                         bool isExternal = false);
        void SendLogMessage(Message message, bool processImmediately=false);
        #endregion
    }
}

// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Lets a stop request be read and overridden.
    /// </summary>
    public interface IStopRequestOverrider
    {
        #region Properties

        bool StopRequested { set; get; }

        #endregion
    }
}

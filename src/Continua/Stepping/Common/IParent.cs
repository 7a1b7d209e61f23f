// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// An action that owns a chain of child actions starting at FirstChild.
    /// </summary>
    public interface IParent
    {
        #region Properties

        Action FirstChild { get; set; }

        bool ControlsExecution { get; }

        #endregion
    }
}

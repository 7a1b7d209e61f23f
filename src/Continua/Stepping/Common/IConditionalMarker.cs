// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Marks an action as a condition, whatever its context type, so a following Else can find it.
    /// </summary>
    public interface IConditionalMarker
    {
    }
}

// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Marks the start or end of a message group.
    /// </summary>
    public enum MessageGroupType
    {
        Begin,
        End
    }
}

/*
 * Kinds of private message: three severity levels plus Private; Info is 0.
 */
namespace Continua.Common.PrivateMessages
{
    public enum PrivateMessageType
    {
        Info,
        Warning,
        Error,
        Private
    }
}

/*
 * Severity of a banner message; None is the default value 0.
 */
namespace Continua.Common
{
    public enum BannerMessageType
    {
        None,
        Information,
        Warning,
        Error
    }
}

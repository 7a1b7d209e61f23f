namespace Continua.Web
{
    /// <summary>
    /// The kind of a message shown at the top of the next page.
    /// </summary>
    public enum FlashType
    {
        Information,
        Success,
        Warning,
        Error
    }
}

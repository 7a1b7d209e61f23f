namespace Continua.Web.Security
{
    /// <summary>
    /// The kind of entity a permission check is about.
    /// </summary>
    public enum SecurityArea
    {
        AtomicResource
    }
}

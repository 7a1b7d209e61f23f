namespace Continua.Properties
{
    /// <summary>
    /// A property of the server itself: a setting entered by a user, or a value collected on the
    /// server by a property collector, which a user may override.
    /// </summary>
    public class ServerProperty : Property
    {
    }
}

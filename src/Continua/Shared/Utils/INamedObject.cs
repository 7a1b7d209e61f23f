namespace Continua.Shared.Utils
{
    /// <summary>
    /// Anything sorted by name, e.g. with NamedObjectNaturalComparer.
    /// </summary>
    public interface INamedObject
    {
        string Name { get; }
    }
}

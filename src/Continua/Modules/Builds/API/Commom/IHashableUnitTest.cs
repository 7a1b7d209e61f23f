/*
 * Read-only contract identifying a unit test by its assembly, namespace, fixture and name.
 */
namespace Continua.Modules.Builds.API.Commom
{
    public interface IHashableUnitTest
    {
        string AssemblyName { get; }
        string Namespace { get; }
        string Fixture { get; }
        string Name { get; }
    }
}

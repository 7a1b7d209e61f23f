/*
 * Grouping levels for viewing unit tests: assembly, namespace, fixture or test.
 */
namespace Continua.Modules.Builds.Common
{
    public enum UnitTestViewType
    {
        Assembly,
        Namespace,
        Fixture,
        Tests,
    }
}

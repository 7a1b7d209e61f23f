/*
 * Holds the assembly, namespace and fixture names that identify a test target; the one-argument
 * constructor leaves namespace and fixture empty, and only the fixture name can change after
 * construction.
 */
namespace Continua.Modules.Builds.Actions.UnitTest
{
    public class NUnitTestName
    {
        public NUnitTestName(string assemblyName)
            : this(assemblyName, string.Empty, string.Empty)
        {
        }

        public NUnitTestName(string assemblyName, string namespaceName, string fixtureName)
        {
            AssemblyName = assemblyName;
            NamespaceName = namespaceName;
            FixtureName = fixtureName;
        }

        public string AssemblyName
        {
            get;
        }

        public string FixtureName
        {
            get;
            set;
        }

        public string NamespaceName { get; }
    }
}

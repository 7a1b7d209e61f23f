/*
 * Carries a test's identity path, its last pass state and the build where it first failed, as
 * plain settable data with no logic.
 */
using System.Reflection;

namespace Continua.Modules.Builds.UnitTests
{
    public class PreviousUnitTestInfo
    {
        public PreviousUnitTestInfo()
        {
        }

        public string AssemblyName { get; set; }
        public string Namespace { get; set; }
        public string Fixture { get; set; }
        public string Name { get; set; }
        public bool Success { get; set; }
        public int? FirstFailedBuildId { get; set; }
        public string FirstFailedBuildVersion { get; set; }
    }
}

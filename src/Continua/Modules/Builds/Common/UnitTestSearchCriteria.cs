/*
 * Holds the values for a unit test search: assembly, namespace and fixture names plus test and
 * view types, with no validation.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common
{
    public class UnitTestSearchCriteria
    {
        public UnitTestSearchCriteria()
        {
        }

        public string Assembly { get; set; }
        public string Namespace { get; set; }
        public string Fixture { get; set; }
        public UnitTestType TestType { get; set; }
        public UnitTestViewType ViewType { get; set; }
    }
}

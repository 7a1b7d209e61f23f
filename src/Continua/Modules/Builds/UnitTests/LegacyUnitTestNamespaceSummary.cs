/*
 * Gives namespace summaries value equality on build, assembly and namespace name, one step coarser
 * than the fixture summary key and one finer than the assembly key.
 */
namespace Continua.Modules.Builds.UnitTests
{
    public class LegacyUnitTestNamespaceSummary : UnitTestNamespaceSummaryEntityBase
    {
        public LegacyUnitTestNamespaceSummary()
        {
        }

        public override bool Equals(object obj)
        {
            var tc = obj as LegacyUnitTestNamespaceSummary;
            if (tc != null)
            {
                if (this.BuildId == tc.BuildId 
                    && this.AssemblyName == tc.AssemblyName 
                    && this.Namespace == tc.Namespace)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combining the same three keys that Equals compares keeps the hash consistent with
            // it.
            return this.BuildId.GetHashCode()
                ^ this.AssemblyName.GetHashCode()
                ^ this.Namespace.GetHashCode();
        }
    }
}

/*
 * Gives fixture summaries value equality on build, assembly, namespace and fixture name, so a
 * fixture in one build matches only itself there, whatever its counts.
 */
namespace Continua.Modules.Builds.UnitTests
{
    public class LegacyUnitTestFixtureSummary : UnitTestFixtureSummaryEntityBase
    {
        public LegacyUnitTestFixtureSummary()
        {
        }

        public override bool Equals(object obj)
        {
            // The as-cast yields null for other types and for null, so both cases return false.
            var tc = obj as LegacyUnitTestFixtureSummary;
            if (tc != null)
            {
                if (this.BuildId == tc.BuildId 
                    && this.AssemblyName == tc.AssemblyName 
                    && this.Namespace == tc.Namespace 
                    && this.Fixture == tc.Fixture)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the four key hashes matches Equals, since equal keys give equal codes.
            return this.BuildId.GetHashCode()
                ^ this.AssemblyName.GetHashCode()
                ^ this.Namespace.GetHashCode()
                ^ this.Fixture.GetHashCode();
        }
    }
}

/*
 * Gives assembly summaries value equality on build and assembly name alone, so counts, times and
 * Id play no part when they are compared or hashed.
 */
namespace Continua.Modules.Builds.UnitTests
{
    public class LegacyUnitTestAssemblySummary : UnitTestAssemblySummaryEntityBase
    {
        public LegacyUnitTestAssemblySummary()
        {
        }

        public override bool Equals(object obj)
        {
            var tc = obj as LegacyUnitTestAssemblySummary;
            if (tc != null)
            {
                if (this.BuildId == tc.BuildId 
                    && this.AssemblyName == tc.AssemblyName)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the two key hashes keeps equal summaries on equal hash codes.
            return this.BuildId.GetHashCode()
                ^ this.AssemblyName.GetHashCode();
        }
    }
}

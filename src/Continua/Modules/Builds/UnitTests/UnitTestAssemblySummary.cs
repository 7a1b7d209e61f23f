namespace Continua.Modules.Builds.UnitTests
{
    /// <summary>
    /// Unit test counts of one assembly in a build, read from a view.
    /// </summary>
    public class UnitTestAssemblySummary : UnitTestAssemblySummaryEntityBase
    {
        public override bool Equals(object obj)
        {
            var summary = obj as UnitTestAssemblySummary;
            return summary != null && BuildId == summary.BuildId && AssemblyName == summary.AssemblyName;
        }

        public override int GetHashCode()
        {
            return BuildId.GetHashCode() ^ AssemblyName.GetHashCode();
        }
    }
}

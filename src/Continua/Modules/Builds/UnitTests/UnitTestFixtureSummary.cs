namespace Continua.Modules.Builds.UnitTests
{
    /// <summary>
    /// Unit test counts of one fixture in a build, read from a view.
    /// </summary>
    public class UnitTestFixtureSummary : UnitTestFixtureSummaryEntityBase
    {
        public override bool Equals(object obj)
        {
            var summary = obj as UnitTestFixtureSummary;
            return summary != null && BuildId == summary.BuildId && AssemblyName == summary.AssemblyName
                && Namespace == summary.Namespace && Fixture == summary.Fixture;
        }

        public override int GetHashCode()
        {
            return BuildId.GetHashCode() ^ AssemblyName.GetHashCode() ^ Namespace.GetHashCode() ^ Fixture.GetHashCode();
        }
    }
}

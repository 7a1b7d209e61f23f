namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// What "dotnet add" adds, and to what.
    /// </summary>
    public enum DotNetAddType
    {
        ProjectToSolution,
        ReferenceToProject,
        PackageToProject
    }

    /// <summary>
    /// What "dotnet remove" removes, and from what.
    /// </summary>
    public enum DotNetRemoveType
    {
        ProjectFromSolution,
        ReferenceFromProject,
        PackageFromProject
    }

    /// <summary>
    /// Language of a "dotnet new" template; Default passes no --language.
    /// </summary>
    public enum DotNetNewLanguage
    {
        Default,
        CSharp,
        FSharp,
        VB,
        Custom
    }

    /// <summary>
    /// Crash dump type for "dotnet test --blame-crash-dump-type" (lower-cased name).
    /// </summary>
    public enum BlameDumpType
    {
        Full,
        Mini
    }

    /// <summary>
    /// Hang dump type for "dotnet test --blame-hang-dump-type" (lower-cased name).
    /// </summary>
    public enum BlameHangDumpType
    {
        Full,
        Mini,
        None
    }
}

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// xUnit runner versions; the NuGet package and the switches offered depend on it.
    /// </summary>
    public enum XUnitVersion
    {
        Version19,
        Version20,
        Version21,
        Version22,
        Version23,
        Version231,
        Version24,
        Version241,
        Version242,
        VersionCustom
    }

    /// <summary>
    /// Target framework folder of the xunit.runner.console 2.3 package.
    /// </summary>
    public enum XUnitTargetFrameworkV2_3
    {
        net452
    }

    /// <summary>
    /// Target framework folder of the xunit.runner.console 2.4 package.
    /// </summary>
    public enum XUnitTargetFrameworkV2_4
    {
        net452,
        net46,
        net461,
        net462,
        net47,
        net471,
        net472
    }

    /// <summary>
    /// The 2.4 target framework as offered in the action's settings.
    /// </summary>
    public enum XUnitTargetFrameworkV2_4_Options
    {
        net452,
        net46,
        net461,
        net462,
        net47,
        net471,
        net472
    }

    /// <summary>
    /// -parallel (lower-cased name); Default passes none.
    /// </summary>
    public enum XUnitParallelismOption
    {
        Default,
        None,
        Collections,
        Assemblies,
        All
    }

    /// <summary>
    /// Quiet passes -quiet and Verbose -verbose.
    /// </summary>
    public enum XUnitLoggingLevel
    {
        Quiet,
        Normal,
        Verbose
    }
}

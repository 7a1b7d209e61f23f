namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Category names of the NuGet action property pages.
    /// </summary>
    public static class PropertyDisplayGroups
    {
        public const string Settings = "Settings";
        public const string Options = "Options";
    }
}

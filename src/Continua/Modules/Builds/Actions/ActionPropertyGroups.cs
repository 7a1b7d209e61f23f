namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Category and group names shared by the action property pages.
    /// </summary>
    public static class ActionPropertyGroups
    {
        public const string Settings = "Settings";
        public const string Test = "Test";
        public const string Flags = "Flags";
        public const string Logging = "Logging";
        public const string AdditionalArguments = "Additional Arguments";
        public const string Options = "Options";
        public const string Environment = "Environment";
    }
}

namespace Continua.Modules.Builds.Actions.Docker
{
    /// <summary>
    /// Group names and values the Docker actions give their property attributes.
    /// </summary>
    public static class NameofStrings
    {
        public const string Settings = "Settings";
        public const string Options = "Options";
        public const string Environment = "Environment";
        public const string Host = "Host";
        public const string Registry = "Registry";
        public const string True = "True";
    }
}

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Property group names, as given to PlugInGroupOrder and PlugInProperty.
    /// </summary>
    public static class OrderConstants
    {
        public const string PluginPropertyGroup_Settings = "Settings";
        public const string PluginPropertyGroup_Options = "Options";
        public const string PluginPropertyGroup_Environment = "Environment";
    }
}

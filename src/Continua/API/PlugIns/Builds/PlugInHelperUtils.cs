namespace Continua.API.PlugIns.Builds
{
    /// <summary>
    /// Placeholders a plug-in shows for a protected value: the mask, and the marker a copy carries
    /// in place of a value that was not copied.
    /// </summary>
    public static class PlugInHelperUtils
    {
        public const string MASKED_TEXT = "**********";
        public const string NOT_COPIED_PLACEHOLDER_TEXT = "_ʘʘ_(Not Copied)_ʘʘ_";
    }
}

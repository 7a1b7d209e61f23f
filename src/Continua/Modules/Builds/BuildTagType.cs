namespace Continua.Modules.Builds
{
    /// <summary>
    /// Values are explicit so that stored numbers keep their meaning.
    /// </summary>
    public enum BuildTagType
    {
        User = 0,

        /// <summary>
        /// This buildTag is used for auto tagging of revisions pulled in the build
        /// </summary>
        Repository = 1,
    }
}

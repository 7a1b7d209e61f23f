namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Octo --logLevel (lower-cased name); Default passes none.
    /// </summary>
    public enum OctoLogLevel
    {
        Default,
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// Octo pack --format.
    /// </summary>
    public enum OctoPackageFormat
    {
        Nuget,
        Zip
    }

    /// <summary>
    /// Octo pack --compressionLevel; Optimal is the tool's default and is not passed.
    /// </summary>
    public enum OctoCompressionLevel
    {
        Optimal,
        Fastest,
        NoCompression
    }

    /// <summary>
    /// Octo push --overwrite-mode; FailIfExists is the tool's default and is not passed.
    /// </summary>
    public enum OctoOverwriteMode
    {
        FailIfExists,
        OverwriteExisting,
        IgnoreIfExists
    }
}

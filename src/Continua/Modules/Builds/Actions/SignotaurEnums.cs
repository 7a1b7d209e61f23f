namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Where the Signotaur API key comes from.
    /// </summary>
    public enum ApiKeySource
    {
        Value,
        File,
        EnvironmentVariable
    }

    /// <summary>
    /// How the signing certificate is chosen.
    /// </summary>
    public enum CertificateSelectionMode
    {
        Thumbprint,
        Subject,
        Label,
        ConfigFile
    }

    /// <summary>
    /// Where a rotated API key is written.
    /// </summary>
    public enum KeyOutputMode
    {
        WriteToKeyFile,
        WriteToEnvironmentFile,
        SetVariable,
        CustomOutputTemplate
    }

    /// <summary>
    /// --file-digest / --timestamp-digest; None passes nothing.
    /// </summary>
    public enum SignotaurDigestAlgorithm
    {
        None,
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// --revocation-mode.
    /// </summary>
    public enum RevocationCheckMode
    {
        Online,
        Offline,
        NoCheck
    }

    /// <summary>
    /// --update-mode; SourceHash is the tool's default and is not passed.
    /// </summary>
    public enum UpdateMode
    {
        SourceHash,
        Version
    }
}

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// The server certificate failures svn is told to trust (--trust-server-cert-failures).
    /// </summary>
    public enum SubversionCertificateErrors
    {
        UnknownCertificateAuthority,
        HostnameMismatch,
        Expired,
        NotYetValid,
        Other
    }
}

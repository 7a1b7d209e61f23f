using Rebex.Net;

namespace Continua.Shared.SSH
{
    /// <summary>
    /// Settings shared by the SSH connections the agent opens.
    /// </summary>
    public static class SSHSettings
    {
        /// <summary>
        /// The server key is read and stored as an RSA key (PuTTY's "rsa2@port:host" entry), so the
        /// RSA host key is asked for first.
        /// </summary>
        public static void SetCommonSshParameters(ref SshParameters sshParams)
        {
            sshParams.PreferredHostKeyAlgorithm = SshHostKeyAlgorithm.RSA;
        }
    }
}

// Stand-in for Rebex.Net.FileTransferClient (Rebex is commercial and not used here): one client for FTP,
// FTPS (implicit and explicit) and SFTP. FTP/FTPS is handed on to FluentFTP, SFTP to SSH.NET.
// Not supported: restricting TLS cipher suites (the system's suites are used) and clearing the command
// channel (CCC), which throws NotSupportedException.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;
using Rebex.IO;
using Rebex.Security.Certificates;
using Renci.SshNet;

namespace Rebex.Net
{
    /// <summary>
    /// Unlike Rebex, whose Connect opens the connection to the server, Connect here only checks and
    /// records host, port and mode. Nothing reaches the network until Login, which builds a
    /// FluentFTP or SSH.NET client from the settings, proxy and transfer type as they stand at that
    /// moment. So a wrong host or port surfaces at Login as a NetworkSessionException, and settings
    /// changed between Connect and Login still take effect.
    /// </summary>
    public enum FileTransferMode
    {
        Ftp,
        FtpSslImplicit,
        FtpSslExplicit,
        Sftp
    }

    [Flags]
    public enum TlsVersion
    {
        None = 0,
        SSL30 = 1,
        TLS10 = 2,
        TLS11 = 4,
        TLS12 = 8,
        TLS13 = 16
    }

    public enum TlsCipherSuite
    {
        None,
        Anonymous,
        Secure,
        All
    }

    public enum TlsCertificateAcceptance
    {
        Accept,
        Other,
        Expired,
        Revoked,
        UnknownAuthority,
        Bad
    }

    public enum SshHostKeyAlgorithm
    {
        RSA,
        DSS
    }

    public enum TransferType
    {
        Binary,
        Ascii
    }

    public enum ProxyType
    {
        None = 0,
        Socks4 = 1,
        Socks4a,
        Socks5,
        HttpConnect
    }

    public enum ProxyAuthentication
    {
        Basic
    }

    public class NetworkSessionException : Exception
    {
        public NetworkSessionException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class Proxy
    {
        public ProxyType ProxyType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public ProxyAuthentication AuthenticationMethod { get; set; }
    }

    public class SshParameters
    {
        public SshHostKeyAlgorithm PreferredHostKeyAlgorithm { get; set; }
        /// <summary>Set by the agent's SFTP transport; Sftp (Sftp.cs) logs in with a password.</summary>
        public SshAuthenticationMethod AuthenticationMethods { get; set; } = SshAuthenticationMethod.Password;
    }

    public class FileTransferClientSettings
    {
        public TlsCipherSuite SslAllowedSuites { get; set; } = TlsCipherSuite.All;
        public TlsVersion SslAllowedVersions { get; set; } = TlsVersion.TLS11 | TlsVersion.TLS12 | TlsVersion.TLS13;
        public SshParameters SshParameters { get; } = new SshParameters();

        public void ClearCommandChannel()
        {
            throw new NotSupportedException("Clearing the command channel (CCC) is not supported.");
        }
    }

    public class TransferProgressChangedEventArgs : EventArgs
    {
        public TransferProgressChangedEventArgs(TransferAction action, TransferProgressState state, FileSystemItem sourceItem, string targetPath)
        {
            Action = action;
            TransferState = state;
            SourceItem = sourceItem;
            TargetPath = targetPath;
        }

        public TransferAction Action { get; }
        public TransferProgressState TransferState { get; }
        public FileSystemItem SourceItem { get; }
        public string TargetPath { get; }
    }

    public class SslCertificateValidationEventArgs : EventArgs
    {
        public SslCertificateValidationEventArgs(string serverName, X509Certificate2 certificate, SslPolicyErrors policyErrors)
        {
            ServerName = serverName;
            Certificate = new Certificate(certificate);
            CertificateChain = new CertificateChain(certificate, policyErrors);
        }

        public string ServerName { get; }
        public Certificate Certificate { get; }
        public CertificateChain CertificateChain { get; }
        public bool Accepted { get; private set; }
        public TlsCertificateAcceptance RejectReason { get; private set; }

        public void Accept()
        {
            Accepted = true;
        }

        public void Reject(TlsCertificateAcceptance reason)
        {
            Accepted = false;
            RejectReason = reason;
        }
    }

    /// <summary>
    /// A server's SSH host key fingerprint.
    /// </summary>
    public class SshFingerprint
    {
        private readonly byte[] _hostKey;

        public SshFingerprint(byte[] hostKey)
        {
            _hostKey = hostKey;
        }

        /// <summary>
        /// The SHA256 fingerprint.
        /// </summary>
        public override string ToString()
        {
            return ToString("SHA256");
        }

        /// <summary>
        /// The fingerprint with the hash algorithm of the given name: MD5 as colon-separated hex
        /// digits, the SHA algorithms as unpadded base64.
        /// </summary>
        public string ToString(Enum hashAlgorithm)
        {
            return ToString(hashAlgorithm.ToString());
        }

        private string ToString(string algorithm)
        {
            switch (algorithm.ToUpperInvariant())
            {
                case "MD5":
                    using (var md5 = MD5.Create())
                        return string.Join(":", md5.ComputeHash(_hostKey).Select(b => b.ToString("x2")));
                case "SHA1":
                    using (var sha1 = SHA1.Create())
                        return Convert.ToBase64String(sha1.ComputeHash(_hostKey)).TrimEnd('=');
                case "SHA256":
                    using (var sha256 = SHA256.Create())
                        return Convert.ToBase64String(sha256.ComputeHash(_hostKey)).TrimEnd('=');
                case "SHA384":
                    using (var sha384 = SHA384.Create())
                        return Convert.ToBase64String(sha384.ComputeHash(_hostKey)).TrimEnd('=');
                case "SHA512":
                    using (var sha512 = SHA512.Create())
                        return Convert.ToBase64String(sha512.ComputeHash(_hostKey)).TrimEnd('=');
                default:
                    throw new NotSupportedException($"The fingerprint hash algorithm '{algorithm}' is not supported.");
            }
        }
    }

    public class SshFingerprintEventArgs : EventArgs
    {
        public SshFingerprintEventArgs(SshFingerprint fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public SshFingerprint Fingerprint { get; }
        public bool Accept { get; set; }
    }

    /// <summary>
    /// Connect records the server; Login connects and authenticates.
    /// </summary>
    public class FileTransferClient : IDisposable
    {
        private string _host;
        private int _port;
        private FileTransferMode _mode;
        private FtpClient _ftp;
        private SftpClient _sftp;

        public LogWriterBase LogWriter { get; set; }
        public FileTransferClientSettings Settings { get; } = new FileTransferClientSettings();
        public Proxy Proxy { get; } = new Proxy();
        public bool FtpPassiveMode { get; set; } = true;
        public TransferType TransferType { get; set; }
        public bool IsAuthenticated { get; private set; }

        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;
        public event EventHandler<SshFingerprintEventArgs> FingerprintCheck;

        public void Connect(string host, int port, FileTransferMode mode)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new NetworkSessionException("No host name was given.");
            }

            _host = host;
            _port = port;
            _mode = mode;
            Log(LogLevel.Info, $"Connecting to {mode} server {host}:{port}.");
        }

        public void Login(string userName, string password)
        {
            try
            {
                if (_mode == FileTransferMode.Sftp)
                {
                    LoginSftp(userName, password);
                }
                else
                {
                    LoginFtp(userName, password);
                }

                IsAuthenticated = true;
                Log(LogLevel.Info, $"Logged in as {userName}.");
            }
            catch (Exception ex) when (!(ex is NetworkSessionException))
            {
                Log(LogLevel.Error, ex.Message);
                throw new NetworkSessionException(ex.Message, ex);
            }
        }

        private void LoginFtp(string userName, string password)
        {
            var config = new FtpConfig
            {
                EncryptionMode = _mode == FileTransferMode.FtpSslImplicit ? FtpEncryptionMode.Implicit
                    : _mode == FileTransferMode.FtpSslExplicit ? FtpEncryptionMode.Explicit
                    : FtpEncryptionMode.None,
                DataConnectionType = FtpPassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive,
                SslProtocols = GetSslProtocols(),
                UploadDataType = TransferType == TransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary
            };
            var credentials = new NetworkCredential(userName, password);

            if (Proxy.ProxyType == ProxyType.None || string.IsNullOrEmpty(Proxy.Host))
            {
                _ftp = new FtpClient(_host, credentials, _port, config);
            }
            else
            {
                var profile = new FtpProxyProfile
                {
                    ProxyHost = Proxy.Host,
                    ProxyPort = Proxy.Port,
                    ProxyCredentials = string.IsNullOrEmpty(Proxy.UserName) ? null : new NetworkCredential(Proxy.UserName, Proxy.Password),
                    FtpHost = _host,
                    FtpPort = _port,
                    FtpCredentials = credentials
                };
                switch (Proxy.ProxyType)
                {
                    case ProxyType.Socks4:
                        _ftp = new FtpClientSocks4Proxy(profile);
                        break;
                    case ProxyType.Socks4a:
                        _ftp = new FtpClientSocks4aProxy(profile);
                        break;
                    case ProxyType.Socks5:
                        _ftp = new FtpClientSocks5Proxy(profile);
                        break;
                    default:
                        _ftp = new FtpClientHttp11Proxy(profile);
                        break;
                }
                _ftp.Config = config;
            }

            _ftp.ValidateCertificate += (sender, e) =>
            {
                var args = new SslCertificateValidationEventArgs(_host, new X509Certificate2(e.Certificate), e.PolicyErrors);
                if (ValidatingCertificate == null)
                {
                    e.Accept = e.PolicyErrors == SslPolicyErrors.None;
                    return;
                }

                ValidatingCertificate(this, args);
                e.Accept = args.Accepted;
            };
            _ftp.Connect();
        }

        private SslProtocols GetSslProtocols()
        {
            var versions = Settings.SslAllowedVersions;
            var protocols = SslProtocols.None;
#pragma warning disable 618
            if ((versions & TlsVersion.SSL30) != 0) protocols |= SslProtocols.Ssl3;
#pragma warning restore 618
            if ((versions & TlsVersion.TLS10) != 0) protocols |= SslProtocols.Tls;
            if ((versions & TlsVersion.TLS11) != 0) protocols |= SslProtocols.Tls11;
            if ((versions & TlsVersion.TLS12) != 0) protocols |= SslProtocols.Tls12;
            if ((versions & TlsVersion.TLS13) != 0) protocols |= (SslProtocols)12288;
            return protocols;
        }

        private void LoginSftp(string userName, string password)
        {
            var authentication = new PasswordAuthenticationMethod(userName, password ?? string.Empty);
            ConnectionInfo connectionInfo;
            if (Proxy.ProxyType == ProxyType.None || string.IsNullOrEmpty(Proxy.Host))
            {
                connectionInfo = new ConnectionInfo(_host, _port, userName, authentication);
            }
            else
            {
                var proxyType = Proxy.ProxyType == ProxyType.Socks5 ? ProxyTypes.Socks5
                    : Proxy.ProxyType == ProxyType.HttpConnect ? ProxyTypes.Http
                    : ProxyTypes.Socks4;
                connectionInfo = new ConnectionInfo(_host, _port, userName, proxyType, Proxy.Host, Proxy.Port, Proxy.UserName, Proxy.Password, authentication);
            }

            // The preferred host key algorithm is offered first.
            var preferred = Settings.SshParameters.PreferredHostKeyAlgorithm == SshHostKeyAlgorithm.DSS ? "ssh-dss" : "ssh-rsa";
            if (connectionInfo.HostKeyAlgorithms.TryGetValue(preferred, out var preferredFactory))
            {
                var others = connectionInfo.HostKeyAlgorithms.Where(a => a.Key != preferred).ToList();
                connectionInfo.HostKeyAlgorithms.Clear();
                connectionInfo.HostKeyAlgorithms.Add(preferred, preferredFactory);
                foreach (var other in others)
                {
                    connectionInfo.HostKeyAlgorithms.Add(other.Key, other.Value);
                }
            }

            _sftp = new SftpClient(connectionInfo);
            _sftp.HostKeyReceived += (sender, e) =>
            {
                var args = new SshFingerprintEventArgs(new SshFingerprint(e.HostKey)) { Accept = FingerprintCheck == null };
                FingerprintCheck?.Invoke(this, args);
                e.CanTrust = args.Accept;
            };
            _sftp.Connect();
        }

        public bool DirectoryExists(string path)
        {
            EnsureAuthenticated();
            if (_sftp != null)
            {
                return _sftp.Exists(path) && _sftp.GetAttributes(path).IsDirectory;
            }

            return _ftp.DirectoryExists(path);
        }

        public Task UploadAsync(FileSet fileSet, string remoteFolder, TransferMethod method, ActionOnExistingFiles action, object userState)
        {
            return Task.Run(() => Upload(fileSet, remoteFolder, method, action));
        }

        private void Upload(FileSet fileSet, string remoteFolder, TransferMethod method, ActionOnExistingFiles action)
        {
            EnsureAuthenticated();
            var basePath = fileSet.BasePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var remoteBase = string.IsNullOrEmpty(remoteFolder) ? string.Empty : remoteFolder.Replace('\\', '/').TrimEnd('/') + "/";

            foreach (var localPath in fileSet.GetLocalFiles())
            {
                var fullPath = Path.GetFullPath(localPath);
                var relative = fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                    ? fullPath.Substring(basePath.Length)
                    : Path.GetFileName(fullPath);
                var remotePath = remoteBase + relative.Replace('\\', '/');
                var item = new FileSystemItem(fullPath, true);

                try
                {
                    var transferred = _sftp != null
                        ? UploadSftp(fullPath, remotePath, action)
                        : UploadFtp(fullPath, remotePath, action);

                    var state = transferred ? TransferProgressState.FileTransferred : TransferProgressState.FileSkipped;
                    Log(LogLevel.Info, (transferred ? "Uploaded " : "Skipped existing ") + $"'{fullPath}' to '{remotePath}'.");
                    // Raised once per file, after it was uploaded or skipped, with FileTransferred
                    // or FileSkipped. Rebex reports byte progress with FileTransferring while a
                    // file is moving; this stub never raises that state, so a handler sees nothing
                    // until the whole file is done.
                    TransferProgressChanged?.Invoke(this, new TransferProgressChangedEventArgs(TransferAction.Uploading, state, item, remotePath));

                    if (transferred && method == TransferMethod.Move)
                    {
                        File.Delete(fullPath);
                    }
                }
                catch (Exception ex) when (!(ex is NetworkSessionException))
                {
                    Log(LogLevel.Error, ex.Message);
                    throw new NetworkSessionException($"Uploading '{fullPath}' to '{remotePath}' failed: {ex.Message}", ex);
                }
            }
        }

        private bool UploadFtp(string localPath, string remotePath, ActionOnExistingFiles action)
        {
            var exists = _ftp.FileExists(remotePath);
            var remoteExists = FtpRemoteExists.Overwrite;
            if (exists)
            {
                switch (action)
                {
                    case ActionOnExistingFiles.ThrowException:
                        throw new NetworkSessionException($"The remote file '{remotePath}' already exists.");
                    case ActionOnExistingFiles.SkipAll:
                        return false;
                    case ActionOnExistingFiles.ResumeIfPossible:
                        remoteExists = FtpRemoteExists.Resume;
                        break;
                    case ActionOnExistingFiles.OverwriteOlder:
                        if (_ftp.GetModifiedTime(remotePath).ToUniversalTime() >= File.GetLastWriteTimeUtc(localPath))
                            return false;
                        break;
                    case ActionOnExistingFiles.OverwriteDifferentSize:
                        if (_ftp.GetFileSize(remotePath, -1) == new FileInfo(localPath).Length)
                            return false;
                        break;
                }
            }

            var status = _ftp.UploadFile(localPath, remotePath, remoteExists, true, FtpVerify.None, null);
            if (status == FtpStatus.Failed)
            {
                throw new NetworkSessionException($"The server refused the upload of '{remotePath}'.");
            }

            return status == FtpStatus.Success;
        }

        private bool UploadSftp(string localPath, string remotePath, ActionOnExistingFiles action)
        {
            var exists = _sftp.Exists(remotePath);
            if (exists)
            {
                switch (action)
                {
                    case ActionOnExistingFiles.ThrowException:
                        throw new NetworkSessionException($"The remote file '{remotePath}' already exists.");
                    case ActionOnExistingFiles.SkipAll:
                        return false;
                    case ActionOnExistingFiles.OverwriteOlder:
                        if (_sftp.GetLastWriteTimeUtc(remotePath) >= File.GetLastWriteTimeUtc(localPath))
                            return false;
                        break;
                    case ActionOnExistingFiles.OverwriteDifferentSize:
                        if (_sftp.GetAttributes(remotePath).Size == new FileInfo(localPath).Length)
                            return false;
                        break;
                    case ActionOnExistingFiles.ResumeIfPossible:
                        var remoteSize = _sftp.GetAttributes(remotePath).Size;
                        using (var local = File.OpenRead(localPath))
                        {
                            if (remoteSize > local.Length)
                                break;
                            local.Seek(remoteSize, SeekOrigin.Begin);
                            using (var remote = _sftp.Open(remotePath, FileMode.Append, FileAccess.Write))
                            {
                                local.CopyTo(remote);
                            }
                        }
                        return true;
                }
            }
            else
            {
                CreateSftpDirectories(remotePath);
            }

            using (var local = File.OpenRead(localPath))
            {
                _sftp.UploadFile(local, remotePath, true);
            }

            return true;
        }

        private void CreateSftpDirectories(string remotePath)
        {
            var slash = remotePath.LastIndexOf('/');
            if (slash <= 0)
            {
                return;
            }

            var directory = string.Empty;
            foreach (var part in remotePath.Substring(0, slash).Split('/'))
            {
                directory = directory.Length == 0 && remotePath.StartsWith("/") ? "/" + part : (directory.Length == 0 ? part : directory + "/" + part);
                if (part.Length > 0 && !_sftp.Exists(directory))
                {
                    _sftp.CreateDirectory(directory);
                }
            }
        }

        private void EnsureAuthenticated()
        {
            if (!IsAuthenticated)
            {
                throw new NetworkSessionException("Not logged in.");
            }
        }

        private void Log(LogLevel level, string message)
        {
            LogWriter?.Write(level, "FileTransferClient", message);
        }

        public void Dispose()
        {
            _ftp?.Dispose();
            _sftp?.Dispose();
        }
    }
}

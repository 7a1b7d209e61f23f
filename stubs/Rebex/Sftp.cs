// Stand-in for Rebex SFTP (Rebex.Net.Sftp and the types around it), a commercial library that needs a licence
// key. Only the members the agent's SFTP workspace transport calls are here; they hand the work on to SSH.NET
// (Renci.SshNet), which does the real SFTP. Rebex connects and logs in as two steps: Connect here exchanges keys
// with a "none" login (which the server refuses) to learn the host key, and Login opens the session for the files.
// Sftp and SshSession are partial: the SSH actions' members are in Ssh.cs. SshParameters,
// SshFingerprint and SshHostKeyAlgorithm are in FileTransferClient.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Rebex.IO
{
    /// <summary>
    /// Unlike Rebex, whose Connect session is the one Login authenticates on, no SSH connection
    /// stays open between Connect and Login here. The probe client is disposed before Connect
    /// returns, and Login opens a fresh connection. Session therefore describes the probe's
    /// negotiation, and ServerKey is overwritten by whichever key exchange ran last. Every file
    /// operation goes through Run, which turns SSH.NET exceptions into SftpException with a
    /// matching code.
    /// </summary>
    public enum TraversalMode { NonRecursive, Recursive }

    public enum TransferProblemType { Failure }
}

namespace Rebex.Net
{
    using Rebex.IO;

    public enum ItemDateTimes { None, Both }

    [Flags]
    public enum SshAuthenticationMethod { None = 0, Password = 1 }

    public enum SftpErrorCode { Failure, NoSuchFile, PermissionDenied, ConnectionLost }

    public class SftpSettings
    {
        public int DownloadBufferSize { get; set; } = 8192;
        /// <summary>SSH.NET sizes its buffers from DownloadBufferSize alone; kept for callers.</summary>
        public bool UseLargeBuffers { get; set; }
        public ItemDateTimes RestoreDateTime { get; set; }
        public SshParameters SshParameters { get; set; } = new SshParameters();
    }

    public class SshPublicKey
    {
        private readonly byte[] _blob;

        internal SshPublicKey(HostKeyEventArgs e)
        {
            _blob = e.HostKey;
            KeyAlgorithm = e.HostKeyName;
            KeySize = e.KeyLength;
            Fingerprint = new SshFingerprint(e.HostKey);
        }

        public string KeyAlgorithm { get; }
        public int KeySize { get; }
        public SshFingerprint Fingerprint { get; }

        /// <summary>
        /// Reads exponent and modulus from an "ssh-rsa" key blob (RFC 4253 6.6: string, mpint e, mpint n).
        /// </summary>
        public RSAParameters GetRSAParameters()
        {
            var offset = 0;
            var type = System.Text.Encoding.ASCII.GetString(ReadField(ref offset));
            if (type != "ssh-rsa")
                throw new CryptographicException("The server key is not an RSA key: " + type);
            var exponent = ReadField(ref offset);
            var modulus = ReadField(ref offset);
            return new RSAParameters { Exponent = TrimSign(exponent), Modulus = TrimSign(modulus) };
        }

        private byte[] ReadField(ref int offset)
        {
            var length = (_blob[offset] << 24) | (_blob[offset + 1] << 16) | (_blob[offset + 2] << 8) | _blob[offset + 3];
            var field = new byte[length];
            Array.Copy(_blob, offset + 4, field, 0, length);
            offset += 4 + length;
            return field;
        }

        private static byte[] TrimSign(byte[] mpint) => mpint.Length > 1 && mpint[0] == 0 ? mpint.Skip(1).ToArray() : mpint;
    }

    public class SshServerInfo
    {
        public string[] KeyExchangeAlgorithms { get; internal set; }
        public string[] ServerHostKeyAlgorithms { get; internal set; }
        public string[] MacAlgorithmsServerToClient { get; internal set; }
        public string[] MacAlgorithmsClientToServer { get; internal set; }
        public string[] EncryptionAlgorithmsServerToClient { get; internal set; }
        public string[] EncryptionAlgorithmsClientToServer { get; internal set; }
        public string[] CompressionAlgorithmsServerToClient { get; internal set; }
        public string[] CompressionAlgorithmsClientToServer { get; internal set; }
    }

    public partial class SshSession
    {
        /// <summary>The algorithms negotiated with the server.</summary>
        public SshServerInfo ServerInfo { get; internal set; }
    }

    public class SftpItem
    {
        internal SftpItem(string name, string path, bool isDirectory) { Name = name; Path = path; IsDirectory = isDirectory; }
        public string Name { get; }
        public string Path { get; }
        public bool IsDirectory { get; }
    }

    public class SftpItemCollection : List<SftpItem> { }

    public class SftpException : Exception
    {
        public SftpException(string message, SftpErrorCode code, Exception inner) : base(message, inner) { Code = code; }
        public SftpErrorCode Code { get; }
    }

    public class SftpCommandSentEventArgs : EventArgs
    {
        internal SftpCommandSentEventArgs(string command) { Command = command; }
        public string Command { get; }
    }

    public class SftpResponseReadEventArgs : EventArgs
    {
        internal SftpResponseReadEventArgs(string response) { Response = response; }
        public string Response { get; }
    }

    public class SshMessageEventArgs : EventArgs
    {
        internal SshMessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class SftpProblemDetectedEventArgs : EventArgs
    {
        internal SftpProblemDetectedEventArgs(string action, TransferProblemType problemType, Exception exception) { Action = action; ProblemType = problemType; Exception = exception; }
        public string Action { get; }
        public TransferProblemType ProblemType { get; }
        public Exception Exception { get; }
    }

    public class SshAuthenticationRequestEventArgs : EventArgs
    {
        public string Name { get; internal set; }
        public string Instructions { get; internal set; }
    }

    public partial class Sftp : IDisposable
    {
        private const string ProbeUserName = "probe";
        private string _host;
        private int _port;
        private SftpClient _client;

        public SftpSettings Settings { get; } = new SftpSettings();
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 60000;
        public SshSession Session { get; private set; }
        public SshPublicKey ServerKey { get; private set; }
        public bool IsAuthenticated => _client != null && _client.IsConnected;

        /// <summary>Raised for keyboard-interactive prompts; the password login used here never raises it.</summary>
        public event EventHandler<SshAuthenticationRequestEventArgs> AuthenticationRequest;
        public event EventHandler<SshMessageEventArgs> BannerReceived;
        public event EventHandler<SftpCommandSentEventArgs> CommandSent;
        public event EventHandler<SftpProblemDetectedEventArgs> ProblemDetected;
        public event EventHandler<SftpResponseReadEventArgs> ResponseRead;

        public void Connect(string serverName, int serverPort)
        {
            Disconnect();
            _host = serverName;
            _port = serverPort;
            using (var probe = CreateClient(new NoneAuthenticationMethod(ProbeUserName)))
            {
                try
                {
                    Run("connect " + _host + ":" + _port, probe.Connect);
                }
                catch (SftpException ex) when (ex.InnerException is SshAuthenticationException)
                {
                    // Keys were exchanged; the server only refused the "none" login.
                }
                var info = probe.ConnectionInfo;
                Session = new SshSession
                {
                    ServerInfo = new SshServerInfo
                    {
                        KeyExchangeAlgorithms = new[] { info.CurrentKeyExchangeAlgorithm },
                        ServerHostKeyAlgorithms = new[] { info.CurrentHostKeyAlgorithm },
                        MacAlgorithmsServerToClient = new[] { info.CurrentServerHmacAlgorithm },
                        MacAlgorithmsClientToServer = new[] { info.CurrentClientHmacAlgorithm },
                        EncryptionAlgorithmsServerToClient = new[] { info.CurrentServerEncryption },
                        EncryptionAlgorithmsClientToServer = new[] { info.CurrentClientEncryption },
                        CompressionAlgorithmsServerToClient = new[] { info.CurrentServerCompressionAlgorithm },
                        CompressionAlgorithmsClientToServer = new[] { info.CurrentClientCompressionAlgorithm }
                    }
                };
            }
        }

        public void Login(string userName, string password)
        {
            if (_host == null)
                throw new InvalidOperationException("Not connected.");
            Disconnect();
            var client = CreateClient(new PasswordAuthenticationMethod(userName, password));
            client.BufferSize = (uint)Settings.DownloadBufferSize;
            client.OperationTimeout = TimeSpan.FromMilliseconds(Timeout);
            client.ErrorOccurred += (s, e) => ProblemDetected?.Invoke(this, new SftpProblemDetectedEventArgs("transferring", TransferProblemType.Failure, e.Exception));
            try
            {
                Run("login " + userName, client.Connect);
                _client = client;
            }
            catch (SftpException ex) when (ex.InnerException is SshAuthenticationException)
            {
                // A refused password throws nothing here, unlike Rebex's Login, which fails with
                // an exception. The new client is disposed and _client stays null because
                // Disconnect already ran, so IsAuthenticated is false and the caller must check
                // it.
                client.Dispose();
            }
        }

        public SftpItemCollection GetItems(string remotePath, TraversalMode traversalMode)
        {
            var items = new SftpItemCollection();
            AddItems(RemotePath(remotePath), traversalMode == TraversalMode.Recursive, items);
            return items;
        }

        public void GetFile(string remotePath, string localPath)
        {
            var remote = RemotePath(remotePath);
            Run("get " + remote, () =>
            {
                using (var stream = File.Create(localPath))
                {
                    _client.DownloadFile(remote, stream);
                }
                if (Settings.RestoreDateTime == ItemDateTimes.Both)
                {
                    var attributes = _client.GetAttributes(remote);
                    File.SetLastWriteTimeUtc(localPath, attributes.LastWriteTimeUtc);
                    File.SetLastAccessTimeUtc(localPath, attributes.LastAccessTimeUtc);
                }
            });
        }

        public void PutFile(string localPath, string remotePath)
        {
            var remote = RemotePath(remotePath);
            Run("put " + remote, () =>
            {
                using (var stream = File.OpenRead(localPath))
                {
                    _client.UploadFile(stream, remote, true);
                }
                if (Settings.RestoreDateTime == ItemDateTimes.Both)
                {
                    var attributes = _client.GetAttributes(remote);
                    attributes.LastWriteTimeUtc = File.GetLastWriteTimeUtc(localPath);
                    _client.SetAttributes(remote, attributes);
                }
            });
        }

        public bool DirectoryExists(string remotePath)
        {
            var remote = RemotePath(remotePath);
            var exists = false;
            Run("stat " + remote, () => exists = _client.Exists(remote) && _client.GetAttributes(remote).IsDirectory);
            return exists;
        }

        public void CreateDirectory(string remotePath)
        {
            var remote = RemotePath(remotePath);
            Run("mkdir " + remote, () => _client.CreateDirectory(remote));
        }

        public void Delete(string remotePath, TraversalMode traversalMode)
        {
            var remote = RemotePath(remotePath);
            var isDirectory = false;
            Run("stat " + remote, () => isDirectory = _client.GetAttributes(remote).IsDirectory);
            if (!isDirectory)
            {
                Run("rm " + remote, () => _client.DeleteFile(remote));
                return;
            }
            if (traversalMode == TraversalMode.Recursive)
            {
                var children = new SftpItemCollection();
                AddItems(remote, false, children);
                foreach (var child in children)
                    Delete(child.Path, traversalMode);
            }
            Run("rmdir " + remote, () => _client.DeleteDirectory(remote));
        }

        public void Disconnect()
        {
            if (_client == null)
                return;
            _client.Dispose();
            _client = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        private SftpClient CreateClient(AuthenticationMethod authentication)
        {
            var connectionInfo = new ConnectionInfo(_host, _port, authentication.Username, authentication)
            {
                Timeout = TimeSpan.FromMilliseconds(Timeout)
            };
            PreferHostKeyAlgorithm(connectionInfo, Settings.SshParameters.PreferredHostKeyAlgorithm);
            connectionInfo.AuthenticationBanner += (s, e) => BannerReceived?.Invoke(this, new SshMessageEventArgs(e.BannerMessage));
            var client = new SftpClient(connectionInfo);
            client.HostKeyReceived += (s, e) => ServerKey = new SshPublicKey(e);
            return client;
        }

        /// <summary>
        /// SSH.NET offers its host key algorithms in the order of this dictionary: the preferred one goes first.
        /// </summary>
        private static void PreferHostKeyAlgorithm(ConnectionInfo connectionInfo, SshHostKeyAlgorithm preferred)
        {
            var name = preferred == SshHostKeyAlgorithm.DSS ? "ssh-dss" : "ssh-rsa";
            if (!connectionInfo.HostKeyAlgorithms.ContainsKey(name))
                return;
            var ordered = connectionInfo.HostKeyAlgorithms.OrderBy(x => x.Key == name ? 0 : 1).ToList();
            connectionInfo.HostKeyAlgorithms.Clear();
            foreach (var algorithm in ordered)
                connectionInfo.HostKeyAlgorithms.Add(algorithm.Key, algorithm.Value);
        }

        private void AddItems(string directory, bool recursive, SftpItemCollection items)
        {
            var files = new List<Renci.SshNet.Sftp.SftpFile>();
            Run("ls " + directory, () => files.AddRange(_client.ListDirectory(directory)));
            foreach (var file in files.Where(f => f.Name != "." && f.Name != ".."))
            {
                items.Add(new SftpItem(file.Name, file.FullName, file.IsDirectory));
                if (recursive && file.IsDirectory)
                    AddItems(file.FullName, true, items);
            }
        }

        private static string RemotePath(string path)
        {
            var remote = (path ?? string.Empty).Replace('\\', '/');
            return remote.Length == 0 ? "/" : remote;
        }

        private void Run(string command, Action action)
        {
            CommandSent?.Invoke(this, new SftpCommandSentEventArgs(command));
            try
            {
                action();
            }
            catch (SftpPathNotFoundException ex)
            {
                throw new SftpException(ex.Message, SftpErrorCode.NoSuchFile, ex);
            }
            catch (SftpPermissionDeniedException ex)
            {
                throw new SftpException(ex.Message, SftpErrorCode.PermissionDenied, ex);
            }
            catch (SshConnectionException ex)
            {
                throw new SftpException(ex.Message, SftpErrorCode.ConnectionLost, ex);
            }
            catch (Renci.SshNet.Common.SshException ex)
            {
                throw new SftpException(ex.Message, SftpErrorCode.Failure, ex);
            }
            // The command and response texts are built here from the operation name and path, not
            // taken from SFTP packets. A failed action raises no response event, only the
            // SftpException above.
            ResponseRead?.Invoke(this, new SftpResponseReadEventArgs(command + ": done"));
        }
    }
}

// Stand-in for EldoS SecureBlackbox SSH (commercial): the members the SSH thumbprint acceptor calls,
// handed on to SSH.NET. Opening connects and authenticates; the server's RSA host key is handed to
// OnKeyValidate, which decides whether it is trusted.
using System;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using SBSSHCommon;
using SBSSHKeyStorage;

namespace SBSimpleSSH
{
    public class TElSimpleSSHClient : IDisposable
    {
        private SshClient _client;

        public string Address { get; set; }
        public int Port { get; set; } = 22;
        /// <summary>
        /// Versions, AuthenticationTypes and UseInternalSocket are only stored; Open always tries a
        /// password login, whereas SecureBlackbox uses them to choose protocol versions and login
        /// methods.
        /// </summary>
        public int Versions { get; set; }
        public int AuthenticationTypes { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseInternalSocket { get; set; }

        public event TSSHKeyValidateEvent OnKeyValidate;
        public event TSSHAuthenticationFailedEvent OnAuthenticationFailed;
        public event TNotifyEvent OnAuthenticationSuccess;

        public void Open()
        {
            _client?.Dispose();
            _client = new SshClient(Address, Port, Username, Password ?? string.Empty);
            _client.HostKeyReceived += (sender, e) =>
            {
                var validate = false;
                OnKeyValidate?.Invoke(this, TElSSHKey.FromHostKey(e.HostKeyName, e.HostKey), ref validate);
                e.CanTrust = validate;
            };
            try
            {
                _client.Connect();
            }
            catch (SshAuthenticationException ex)
            {
                // Passes the configured AuthenticationTypes, not the one method that failed.
                OnAuthenticationFailed?.Invoke(this, AuthenticationTypes);
                throw new EElSimpleSSHClientError(ex.Message, 10035);
            }
            catch (Exception ex) when (ex is SocketException || ex is SshConnectionException || ex is SshOperationTimeoutException)
            {
                throw new EElSimpleSSHClientError(ex.Message, 10068);
            }
            OnAuthenticationSuccess?.Invoke(this);
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }

    public class EElSimpleSSHClientError : Exception
    {
        public EElSimpleSSHClientError(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

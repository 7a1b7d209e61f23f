/*
 * Opens a single SSH connection to capture the server's RSA host key, then stores that key in the
 * current user's registry host key cache so later SSH clients accept the server.
 * AcceptServerThumbprint creates an instance, runs Connect and disposes the client. Connect
 * configures the client and attaches handlers before Open. client_OnKeyValidate records the
 * formatted key in _serverkey and accepts it, while the authentication handlers update
 * _connectionStatus. After Open returns or throws, the result depends only on whether a key was
 * captured: if one was, SaveKey writes it, and otherwise Connect returns false.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Continua.Shared.Extensions;
using SBSimpleSSH;
using Microsoft.Win32;
using SBSSHCommon;
using SBSSHKeyStorage;
using SBUtils;

namespace Continua.Modules.Builds.Repositories.Git
{
    /// <summary>
    /// Helper class for adding new server keys to the PuTTY host key cache
    /// </summary>
    internal class SSHThumbprintAcceptor : IDisposable
    {


        /// <summary>
        /// Runs once before the type is first used, so the library key is set before any
        /// constructor creates a TElSimpleSSHClient.
        /// </summary>
        static SSHThumbprintAcceptor()
        {
            SBUtils.__Global.SetLicenseKey(
                "<SECUREBLACKBOX_LICENSE_KEY>");
        }
        private string _hostname;
        private int _port;
        /// <summary>
        /// Holds the key as "0x" plus the exponent in hex, a comma, then "0x" plus the modulus in
        /// hex. client_OnKeyValidate sets it, and it stays null if that handler never runs.
        /// </summary>
        private string _serverkey;
        private TElSimpleSSHClient _client;
        private ConnectionStatus _connectionStatus = ConnectionStatus.Unknown;

        protected SSHThumbprintAcceptor(string hostname, int port = 22)
        {
            _hostname = hostname;
            _port = port;

            _client = new TElSimpleSSHClient();
        }

        /// <summary>
        /// Accepts the thumbprint only.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <param name="port">The port.</param>
        /// <param name="errorMessage">The error message.</param>
        public static bool AcceptServerThumbprint(string hostname, int port, out string errorMessage)
        {
            using (var acceptor = new SSHThumbprintAcceptor(hostname, port))
            {
                return acceptor.Connect(out errorMessage);
            }
        }

        private bool Connect(out string errorMessage)
        {
            errorMessage = "";
            _client.Port = _port;
            _client.Address = _hostname;
            _client.Versions += 1; // set the versions flags seperately
            _client.Versions += 2; // ...since += 3 may bring unwanted consequences.
            _client.AuthenticationTypes = 4;

            // Login, just in case
            _client.Username = "ContinuaCI_getThumbPrint";
            _client.Password = "ContinuaCI";

            _client.UseInternalSocket = true;
            // The server key is only seen through OnKeyValidate, so the handlers must be attached
            // before Open.
            _client.OnKeyValidate += client_OnKeyValidate;
            _client.OnAuthenticationFailed += client_OnAuthenticationFailed;
            _client.OnAuthenticationSuccess += client_OnAuthenticationSuccess;
            try
            {
                _connectionStatus = ConnectionStatus.Connected;
                _client.Open();

                while (_connectionStatus == ConnectionStatus.Connecting)
                {
                    Thread.Sleep(100);
                }
            }
            catch (EElSimpleSSHClientError error)
            {
                errorMessage = error.Message;
                switch (error.ErrorCode)
                {
                    case 10035: // Failed to authenticate user...
                        _connectionStatus = ConnectionStatus.AuthFailed;
                        break;
                    case 10068: // Connection Failed..
                        _connectionStatus = ConnectionStatus.ServerUnavailable;
                        break;
                    default:
                        _connectionStatus = ConnectionStatus.Unknown;
                        break;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                _connectionStatus = ConnectionStatus.Unknown;
            }

            // Success means that a key was captured, not that the login worked, so a failure after
            // key exchange still saves the key.
            if (string.IsNullOrEmpty(_serverkey))
            {
                return false;
            }
            
            return SaveKey(_serverkey, _hostname, _port);
          
        }

        /// <summary>
        /// Uses the value name rsa2@{port}:{server}; for example, port 2222 and server "build" give
        /// rsa2@2222:build. It writes only when the stored value is missing, empty or different
        /// ignoring case, and returns true for any non-empty key whether or not it wrote.
        /// </summary>
        private bool SaveKey(string key, string server, int port)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(key))
            {
                string current = null;
                var currentKey = Registry.GetValue(@"HKEY_CURRENT_USER\Software\SimonTatham\PuTTY\SshHostKeys", string.Format("rsa2@{0}:{1}", port, server), null);
                if (currentKey != null)
                {
                    current = (string)currentKey;
                }
                if (string.IsNullOrEmpty(current) || !(key.Equals(current, StringComparison.InvariantCultureIgnoreCase)))
                {
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\SimonTatham\PuTTY\SshHostKeys", string.Format("rsa2@{0}:{1}", port, server), key);
                }
                result = true;
            }
            return result;
        }



        /// <summary>
        /// Drops the first byte of the modulus with Skip(1) before converting it to hex. Setting
        /// Validate to true accepts the key, so the handshake can continue to authentication.
        /// </summary>
        void client_OnKeyValidate(object Sender, TElSSHKey ServerKey, ref bool Validate)
        {
            var serverKey = new StringBuilder();
            serverKey.AppendFormat("0x{0}", ServerKey.RSAPublicExponent.ToHex());
            serverKey.Append(",0x");
            byte[] modulus = ServerKey.RSAPublicModulus.Skip(1).ToArray();
            serverKey.Append(modulus.ToHex());
            _serverkey = serverKey.ToString();
            Validate = true;
        }

        void client_OnAuthenticationSuccess(object Sender)
        {
            _connectionStatus = ConnectionStatus.Connected;
        }

        void client_OnAuthenticationFailed(object Sender, int AuthenticationType)
        {
            _connectionStatus = ConnectionStatus.AuthFailed;
        }

        /// <summary>
        /// Called by the using block in AcceptServerThumbprint once Connect returns.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }

        private enum ConnectionStatus
        {
            Connecting,
            Connected,
            AuthFailed,
            Disconnected,
            ServerUnavailable,
            Unknown
        }
    }
}

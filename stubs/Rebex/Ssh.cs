// Stand-in for Rebex's SSH, SFTP and terminal classes (Rebex is commercial and not used here): the session,
// command channels, SFTP client and shell scripting the SSH Run Script action uses, handed on to SSH.NET.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rebex.TerminalEmulation;
using Renci.SshNet;

namespace Rebex.Net
{
    public class SshException : Exception
    {
        public SshException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public enum SocketSelectMode
    {
        SelectRead,
        SelectWrite,
        SelectError
    }

    public enum SshChannelState
    {
        Open,
        Closed
    }

    public class SshPrivateKey
    {
        public SshPrivateKey(string keyFile, string passphrase)
        {
            Key = string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(keyFile) : new PrivateKeyFile(keyFile, passphrase);
        }

        internal PrivateKeyFile Key { get; }
    }

    public class SshExitStatus
    {
        public SshExitStatus(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }

    public class SshExtendedDataReceivedEventArgs : EventArgs
    {
        private readonly byte[] _data;

        public SshExtendedDataReceivedEventArgs(byte[] data)
        {
            _data = data;
        }

        public int Length => _data.Length;

        public byte[] GetData()
        {
            return _data;
        }
    }

    /// <summary>
    /// Connect checks the server can be reached; Authenticate logs in with the given credentials.
    /// </summary>
    public partial class SshSession : IDisposable
    {
        private string _host;
        private int _port;
        private readonly List<IDisposable> _bound = new List<IDisposable>();

        internal SshClient Client { get; private set; }
        internal ConnectionInfo ConnectionInfo { get; private set; }

        public void Connect(string host, int port)
        {
            using (var tcp = new TcpClient())
            {
                tcp.Connect(host, port);
            }

            _host = host;
            _port = port;
        }

        public void Authenticate(string userName)
        {
            Login(userName, new NoneAuthenticationMethod(userName));
        }

        public void Authenticate(string userName, string password)
        {
            Login(userName, new PasswordAuthenticationMethod(userName, password));
        }

        public void Authenticate(string userName, SshPrivateKey privateKey)
        {
            Login(userName, new PrivateKeyAuthenticationMethod(userName, privateKey.Key));
        }

        public void Authenticate(string userName, string password, SshPrivateKey privateKey)
        {
            Login(userName, new PasswordAuthenticationMethod(userName, password), new PrivateKeyAuthenticationMethod(userName, privateKey.Key));
        }

        private void Login(string userName, params AuthenticationMethod[] methods)
        {
            try
            {
                ConnectionInfo = new ConnectionInfo(_host, _port, userName, methods);
                Client = new SshClient(ConnectionInfo);
                Client.Connect();
            }
            catch (Exception ex)
            {
                throw new SshException(ex.Message, ex);
            }
        }

        internal void Bind(IDisposable bound)
        {
            _bound.Add(bound);
        }

        public SshChannel OpenSession()
        {
            return new SshChannel(Client);
        }

        public void Disconnect()
        {
            foreach (var bound in _bound)
            {
                bound.Dispose();
            }
            _bound.Clear();
            if (Client != null && Client.IsConnected)
            {
                Client.Disconnect();
            }
        }

        public void Dispose()
        {
            Disconnect();
            Client?.Dispose();
        }
    }

    /// <summary>
    /// One command run on the server; its output is read with Poll and Receive, its error output
    /// comes through ExtendedDataReceived.
    /// </summary>
    public class SshChannel : IDisposable
    {
        private readonly SshClient _client;
        private SshCommand _command;
        private IAsyncResult _execution;

        internal SshChannel(SshClient client)
        {
            _client = client;
        }

        public event EventHandler<SshExtendedDataReceivedEventArgs> ExtendedDataReceived;

        public SshChannelState State => _execution == null || (_execution.IsCompleted && _command.OutputStream.Length == 0)
            ? SshChannelState.Closed
            : SshChannelState.Open;

        public SshExitStatus ExitStatus => _execution != null && _execution.IsCompleted ? new SshExitStatus(_command.ExitStatus) : null;

        public void RequestExec(string command)
        {
            _command = _client.CreateCommand(command);
            _execution = _command.BeginExecute();
        }

        /// <summary>
        /// True when output can be received (or the command has ended) within the given number of
        /// microseconds.
        /// </summary>
        public bool Poll(int microSeconds, SocketSelectMode mode)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                RaiseExtendedData();
                if (_command.OutputStream.Length > 0 || _execution.IsCompleted)
                {
                    RaiseExtendedData();
                    return true;
                }
                if (clock.Elapsed.TotalMilliseconds * 1000 >= microSeconds)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            var available = (int)Math.Min(_command.OutputStream.Length, count);
            return available > 0 ? _command.OutputStream.Read(buffer, offset, available) : 0;
        }

        private void RaiseExtendedData()
        {
            var length = (int)_command.ExtendedOutputStream.Length;
            if (length <= 0)
            {
                return;
            }

            var data = new byte[length];
            var read = _command.ExtendedOutputStream.Read(data, 0, length);
            ExtendedDataReceived?.Invoke(this, new SshExtendedDataReceivedEventArgs(read == length ? data : data.Take(read).ToArray()));
        }

        public void Shutdown()
        {
            if (_execution != null && !_execution.IsCompleted)
            {
                _command.CancelAsync();
            }
        }

        public void Close()
        {
            Shutdown();
        }

        public void Dispose()
        {
            Close();
            _command?.Dispose();
        }
    }

    /// <summary>
    /// The terminal client: bound to a logged-in session, it starts shell scripting.
    /// </summary>
    public class Ssh : IDisposable
    {
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public SshSession Session { get; private set; }

        public void Bind(SshSession session)
        {
            Session = session;
        }

        public Scripting StartScripting()
        {
            var shell = Session.Client.CreateShellStream("xterm", 200, 24, 800, 600, 4096);
            Session.Bind(shell);
            return new Scripting(shell);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An SFTP client on a second connection made with the session's credentials. The rest of the
    /// class (its SftpClient field, PutFile of a local file, the agent's members) is in Sftp.cs.
    /// </summary>
    public partial class Sftp
    {
        public void Bind(SshSession session)
        {
            _client = new SftpClient(session.ConnectionInfo);
            _client.Connect();
            session.Bind(_client);
        }

        public void PutFile(Stream source, string remotePath)
        {
            _client.UploadFile(source, remotePath, true);
        }

        public bool FileExists(string remotePath)
        {
            return _client.Exists(remotePath) && !_client.GetAttributes(remotePath).IsDirectory;
        }

        public void DeleteFile(string remotePath)
        {
            _client.DeleteFile(remotePath);
        }
    }
}

namespace Rebex.TerminalEmulation
{
    public class TerminalException : Exception
    {
        public TerminalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Runs commands in an interactive shell, recognising the end of each by the shell prompt.
    /// </summary>
    public class Scripting
    {
        private readonly ShellStream _shell;
        private string _prompt;
        private string _lastOutput = string.Empty;

        internal Scripting(ShellStream shell)
        {
            _shell = shell;
        }

        /// <summary>
        /// How long, in milliseconds, to wait for the shell.
        /// </summary>
        public int Timeout { get; set; } = 60000;

        /// <summary>
        /// The last line the shell prints once its start-up output has settled.
        /// </summary>
        public void DetectPrompt()
        {
            var output = new StringBuilder();
            var clock = Stopwatch.StartNew();
            var quiet = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < Timeout)
            {
                if (_shell.DataAvailable)
                {
                    output.Append(_shell.Read());
                    quiet.Restart();
                }
                else if (output.Length > 0 && quiet.ElapsedMilliseconds > 500)
                {
                    break;
                }
                Thread.Sleep(20);
            }

            _prompt = output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
            if (string.IsNullOrEmpty(_prompt))
            {
                throw new TerminalException("The shell prompt could not be detected.");
            }
        }

        /// <summary>
        /// Sends the command and waits for the prompt that follows it.
        /// </summary>
        public void SendCommand(string command)
        {
            if (_prompt == null)
            {
                DetectPrompt();
            }

            _shell.WriteLine(command);
            var output = _shell.Expect(new Regex(Regex.Escape(_prompt)), TimeSpan.FromMilliseconds(Timeout));
            if (output == null)
            {
                throw new TerminalException($"The shell prompt did not return within {Timeout} ms after '{command}'.");
            }

            // Drop the echoed command and the prompt.
            var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (lines.Count > 0 && lines[0].Contains(command))
            {
                lines.RemoveAt(0);
            }
            _lastOutput = string.Join("\n", lines);
            var promptAt = _lastOutput.LastIndexOf(_prompt, StringComparison.Ordinal);
            if (promptAt >= 0)
            {
                _lastOutput = _lastOutput.Substring(0, promptAt);
            }
        }

        /// <summary>
        /// The output of the last command sent.
        /// </summary>
        public string ReadUntilPrompt()
        {
            var output = _lastOutput;
            _lastOutput = string.Empty;
            return output;
        }

        /// <summary>
        /// The exit code of the last command sent, read from the shell.
        /// </summary>
        public int? FinalExitCode
        {
            get
            {
                SendCommand("echo $?");
                var output = ReadUntilPrompt();
                return int.TryParse(output.Trim(), out var exitCode) ? exitCode : (int?)null;
            }
        }
    }
}

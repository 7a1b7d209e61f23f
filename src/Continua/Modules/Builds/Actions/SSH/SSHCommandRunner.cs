/*
 * Runs shell commands on a remote host over an SSH connection for a build action and reports their
 * output and exit codes to the build context. RunCommands calls RunCommand once per command, and
 * each call opens its own exec channel, streams standard output split at LF bytes and passes every
 * line through SendLogMessage, which also feeds the optional output parser. Error-stream text
 * arrives through Channel_ExtendedDataReceived, which keeps incomplete lines in _errorSB;
 * RunCommand flushes and clears that buffer when its channel is closed. RunCommandAsScripts
 * instead sends commands through one prompt-detecting scripting session and reads only its final
 * exit code.
 */
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;
using Rebex.Net;
using Rebex.TerminalEmulation;
using System;
using System.Diagnostics;
using System.Text;

namespace Continua.Modules.Builds.Actions.SSH
{
    public class SSHCommandRunner
    {
        /// <summary>
        /// The lock is static, so the error-stream handlers of every runner instance serialize on
        /// it, though each runner has its own _errorSB.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly Ssh _ssh;
        private readonly IBuildSteppingContext _context;
        private readonly Encoding _encoding;
        private readonly int _scriptTimeoutInMilliseconds;
        private readonly Action<string> _outputParser;
        private readonly string _actionName;
        /// <summary>
        /// Holds error-stream text not yet ended by a newline; RunCommand clears it after each
        /// command, so leftover text is not carried into the next command.
        /// </summary>
        private readonly StringBuilder _errorSB = new StringBuilder();

        public SSHCommandRunner(Ssh ssh, IBuildSteppingContext context, string actionName, Action<string> outputParser, int scriptTimeoutInMilliseconds)
        {
            _ssh = ssh;
            _context = context;
            // UTF-8 is used only when ssh is null; the encoding decodes both output and error
            // bytes.
            _encoding = ssh?.Encoding ?? Encoding.UTF8;
            _scriptTimeoutInMilliseconds = scriptTimeoutInMilliseconds;
            _outputParser = outputParser;
            _actionName = actionName;
        }

        /// <summary>
        /// For example, with default flags and commands exiting 0, 2, 0, the 2 is logged, the loop
        /// goes on, and 2 is returned. An empty commands array returns 0.
        /// </summary>
        public long RunCommands(MaskedString[] commands, bool failOnNonZeroExitCode = true, long[] ignoreExitCodes = null, bool continueRunningNextOnFailure = true)
        {
            long reportedExitStatus = default;
            long failedExitStatus = default;
            foreach (var command in commands)
            {
                reportedExitStatus = RunCommand(command);
                // An ignored non-zero code still ends up as the return value if it came from the
                // last command and no earlier command failed.
                if (reportedExitStatus != 0)
                {
                    if (ignoreExitCodes == null || !reportedExitStatus.In(ignoreExitCodes))
                    {
                        // The run stops early only when failures are fatal and continuing is
                        // turned off. Otherwise the code is logged and the loop goes on, and the
                        // return value is that of the last failed command.
                        if (failOnNonZeroExitCode && !continueRunningNextOnFailure)
                        {
                            return reportedExitStatus;
                        }
                        else
                        {
                            // Log the exit code and continue with the next command
                            failedExitStatus = reportedExitStatus;
                            _context.SendLogMessage(new Message(MessageStatusType.Debug, string.Format("Exit code is {0}", reportedExitStatus), true), false);
                        }
                    }
                }
            }
            // A failed code outranks the last code, so exits 5 then 0 return 5 rather than 0.
            return failedExitStatus != 0 ? failedExitStatus : reportedExitStatus;
        }

        void SendLogMessage(MessageStatusType messageStatus, string messageText, bool isSSHOutput = true)
        {
            // Only CR and LF are trimmed, from both ends, which removes the CR left before a split
            // LF while keeping leading spaces.
            messageText = messageText.Trim(new [] { '\r', '\n' });
            if (isSSHOutput && _outputParser != null)
            {
                _outputParser(messageText);
            }

            // Warning is the only status sent as an error; Information and Debug are not.
            var isAnErrorMessage = messageStatus == MessageStatusType.Warning;
            var isDebug = messageStatus == MessageStatusType.Debug;
            _context.SendLogMessage(messageText, isAnErrorMessage, isDebug, _actionName, true, true);
        }

        long RunCommand(MaskedString command)
        {
            // A blank command opens no channel and counts as exit code 0.
            if (string.IsNullOrWhiteSpace(command.Value))
                return 0;

            long reportedExitStatus = 0;
            using (var chan = _ssh.Session.OpenSession())
            {
                try
                {
                    // The error handler is attached before the exec request so error output sent
                    // right after the command starts reaches it.
                    chan.ExtendedDataReceived += Channel_ExtendedDataReceived;
                    // The log shows MaskedValue while the channel gets Value, so masked parts
                    // never reach the log.
                    SendLogMessage(MessageStatusType.Information, "> " + command.MaskedValue, false);
                    chan.RequestExec(command.Value);
                    var buffer = new byte[4096];
                    // Carries the tail of a line whose LF has not arrived yet across Receive
                    // calls.
                    var data = string.Empty;
                    var timeoutClock = Stopwatch.StartNew();
                    
                    while (true)
                    {
                        if (_context.StopRequested)
                        {
                            SendLogMessage(MessageStatusType.Debug, "Stop requested");
                            reportedExitStatus = -1;
                            break;
                        }
                        // Poll waits up to the timeout; with nothing readable, a closed channel
                        // means the command has ended, otherwise the stopwatch decides whether to
                        // give up. Because the stopwatch restarts on every received chunk, the
                        // timeout measures silence, not total run time.
                        if (!chan.Poll(_scriptTimeoutInMilliseconds, SocketSelectMode.SelectRead))
                        {
                            if (chan.State == SshChannelState.Closed)
                            {
                                break;
                            }
                            if (timeoutClock.ElapsedMilliseconds > _scriptTimeoutInMilliseconds)
                            {
                                // Elapsed time is logged in whole seconds, e.g. 30500 ms logs 30.
                                SendLogMessage(MessageStatusType.Debug, string.Format("Stopped waiting for output after {0}", Math.Floor(timeoutClock.ElapsedMilliseconds/1000d)));
                                reportedExitStatus = -1;
                                break;
                            }
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }
                        var readCount = chan.Receive(buffer, 0, buffer.Length);
                        // A read of zero or less is taken as the end of output.
                        if (readCount <= 0)
                        {
                            break;
                        }
                        else
                        {
                            timeoutClock.Restart();
                            var lastdata = 0;
                            var index_end_of_buffer = readCount -1;
                            // For example, with data "x" and the chunk "ab\ncd", the LF at index 2
                            // logs "xab", sets lastdata to 3, and "cd" is kept in data for the
                            // next chunk.
                            for (int i = 0; i <= index_end_of_buffer; i++)
                            {
                                if (buffer[i] == 0x0a) //LF
                                {
                                    var singleLine = _encoding.GetString(buffer, lastdata, i - lastdata);
                                    SendLogMessage(MessageStatusType.Information, data + singleLine);
                                    lastdata = i + 1;
                                    data = string.Empty;
                                }
                            }

                            if (lastdata < readCount)
                            {
                                data += _encoding.GetString(buffer, lastdata, readCount - lastdata);
                            }
                        }
                    }

                    // Output that ends without a final LF is still logged here.
                    if (!string.IsNullOrEmpty(data))
                    {
                        SendLogMessage(MessageStatusType.Information, data);
                    }

                    // If there was a -1 return from the poll, we don't want to overwrite the result here with an exit status.
                    if (reportedExitStatus == 0)
                    {
                        // A null exit status leaves the result at 0.
                        var exitStatus = chan.ExitStatus;
                        if (exitStatus != null)
                        {
                            reportedExitStatus = exitStatus.ExitCode;
                        }
                    }

                    return reportedExitStatus;
                }
                finally
                {
                    if (chan != null)
                    {
                        // -1 marks a stop request or timeout, so the channel is shut down instead
                        // of closed normally.
                        if (reportedExitStatus == -1)
                        {
                            chan.Shutdown();
                        }
                        else
                        {
                            chan.Close();
                        }
                        // Send what's in the error stream, even if it's the last part of the response
                        // If the sender rapidly connects and disconnects, it would miss the error stream.
                        chan.ExtendedDataReceived -= Channel_ExtendedDataReceived;
                        if (_errorSB.Length > 0)
                        {
                            SendLogMessage(MessageStatusType.Warning, _errorSB.ToString());
                        }
                        // Cleared even when empty so the next command on this runner starts with
                        // no error text.
                        _errorSB.Clear();
                    }                    
                }
            }
        }

        /// <summary>
        /// Splits at the first LF only: text before it completes the buffered line and is logged as
        /// a warning, text after it stays in _errorSB.
        /// </summary>
        void Channel_ExtendedDataReceived(object sender, SshExtendedDataReceivedEventArgs e)
        {
            lock (_lock) {
                var buffer = e.GetData();
                var data = _encoding.GetString(buffer, 0, e.Length);
                var i = data.IndexOf('\n');
                if (i < 0)
                {
                    _errorSB.Append(data);
                    return;
                }
                _errorSB.Append(data.Substring(0, i));
                SendLogMessage(MessageStatusType.Warning, _errorSB.ToString());
                _errorSB.Clear();
                _errorSB.Append(data.Substring(i+1));
            }
        }

        /// <summary>
        /// A passed-in scripting session is used as is; otherwise a new one is started with the
        /// script timeout and prompt detection, so it is ready before the first SendCommand.
        /// </summary>
        public int RunCommandAsScripts(MaskedString[] commands, Scripting scripting = null, bool failOnNonZeroExitCode = true, int[] ignoreExitCodes = null, bool continueRunningNextOnFailure = true)
        {
            if (scripting == null)
            {
                scripting = _ssh.StartScripting();
                scripting.Timeout = _scriptTimeoutInMilliseconds;
                scripting.DetectPrompt();
            }

            foreach (var command in commands)
            {
                if (!string.IsNullOrWhiteSpace(command.Value))
                {
                    SendLogMessage(MessageStatusType.Information, "> " + command.MaskedValue, false);
                    scripting.SendCommand(command.Value);
                    // Each command's output is read up to the next prompt and logged as one
                    // message.
                    var data = scripting.ReadUntilPrompt();
                    SendLogMessage(MessageStatusType.Information, data);
                }
            }
            // The exit code is read once after all commands have run; a null code counts as 0.
            var resultCode = scripting.FinalExitCode.GetValueOrDefault();
            if (resultCode != 0)
            {
                if (ignoreExitCodes == null || !resultCode.In(ignoreExitCodes))
                {
                    // Both branches return resultCode, so the flags only decide whether the exit
                    // code is logged.
                    if (failOnNonZeroExitCode && !continueRunningNextOnFailure)
                    {
                        return resultCode;
                    }
                    else
                    {
                        // Log the exit code and continue
                        _context.SendLogMessage(new Message(MessageStatusType.Debug, string.Format("Exit code is {0}", resultCode), true), false);
                    }
                }
            }
            return resultCode;
        }
    }
}

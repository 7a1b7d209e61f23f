/*
 * Registers and deletes SSH credentials with a separate SSH server process over a named pipe, and
 * fetches that server's public key. Register and delete each create a fresh PipeClient, call
 * ConnectToSSHServer and then SendMessageToSSHServer, and dispose the client, while the
 * synchronous public methods block on that work through Task.Run and Wait. Commands are
 * newline-separated text whose first line names the command. A reply succeeds only when its return
 * code is "0", and failures are retried before an SshServerException is thrown. The public-key
 * request instead uses a raw pipe stream and parses its reply with TryReadResult.
 */
using H.Formatters;
using H.Pipes;
using H.Pipes.Args;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Continua.Shared.Logging;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Agents.SSH
{
    public static class SshCredentialsManager
    {
        /// <summary>
        /// Both the PipeClient connections and the raw stream in GetPublicKey use this name, so
        /// they all reach the same server pipe.
        /// </summary>
        private const string _pipeName = "ContinuaSSHServerPipe";
        private const string _registerCommand = "REGISTER";
        private const string _deleteCommand = "DELETE";
        private const string _getKeyCommand = "GETPUBKEY";
        /// <summary>
        /// Milliseconds that NamedPipeClientStream.Connect waits in GetPublicKey before it raises
        /// TimeoutException.
        /// </summary>
        private const int _publicKeyConnectionTimeout = 3000;
        /// <summary>
        /// Milliseconds SendMessageToSSHServer waits for each reply; over ten attempts that is up
        /// to about 100 seconds of waiting before it gives up.
        /// </summary>
        private const int _messageTimeoutInMilliSeconds = 10000;
        private const int _messageAttempts = 10;
        private const int _connectionAttempts = 5;


        /// <summary>
        /// Makes the id and password from two independent GUIDs in "N" format (32 hex digits, no
        /// hyphens), then blocks until registration ends. Registration failures only reach the
        /// debug log, so the credential is returned whether or not the server accepted it.
        /// </summary>
        public static SshCredentials GenerateNewCredential(string hostName, string homeDirectory, ILogger log)
        {
            var id = Guid.NewGuid().ToString("N");
            var password = Guid.NewGuid().ToString("N");
            var cred = new SshCredentials(id, password, hostName, homeDirectory);
            // The async work runs on a thread-pool thread, so its continuations do not need this
            // thread, which stays blocked in Wait.
            Task.Run(() => RegisterWithSSHServer(cred, log)).Wait();
            return cred;
        }

        /// <summary>
        /// Blocks until the delete request ends; as with registration, failures only reach the
        /// debug log.
        /// </summary>
        public static void DeleteCredential(string id, ILogger log)
        {
            Task.Run(() => DeleteFromSSHServer(id, log)).Wait();
        }

        /// <summary>
        /// Communicates with the SSH server via named pipes the send a message to the server asking
        /// for the public key to be returned.  This is done synchronously so this blocks and should
        /// only be called when the caller really needs the public key.
        /// </summary>
        /// <exception cref="SshServerException"></exception>
        public static string GetPublicKey()
        {
            // Uses a plain stream with line-based text rather than PipeClient, so TryReadResult
            // parses the reply by hand.
            using var pipeClient = new NamedPipeClientStream(_pipeName);
            try
            {
                // Waits up to 3000 ms. A timeout and any other connect failure both become
                // SshServerException; the second one keeps the original message.
                pipeClient.Connect(_publicKeyConnectionTimeout);
            }
            catch (TimeoutException)
            {
                throw new SshServerException(
                    "Unable to connect to SSH server, client timed out. Check the Continua SSH server is running.");
            }
            catch (Exception ex)
            {
                throw new SshServerException(
                    "Unable to connect to SSH server. Check the Continua SSH server is running. \n" + ex.Message);
            }

            using var sr = new StreamReader(pipeClient);
            using var sw = new StreamWriter(pipeClient);
            // Sends the command as one line. Flush pushes it out of the writer's buffer, and
            // WaitForPipeDrain blocks until the server has read it.
            sw.WriteLine(_getKeyCommand);
            sw.Flush();
            pipeClient.WaitForPipeDrain();

            // On failure, result holds the text after the first CRLF of the reply, or is empty
            // when nothing could be read, and that text goes into the exception.
            if (!TryReadResult(sr, out var result))
            {
                throw new SshServerException("Unable to get public key from the SSH server:\n" + result);
            }

            return result;
        }

        /// <summary>
        /// Tries to connect the client up to five times. It returns on the first success and throws
        /// SshServerException after the fifth failure; reason only shapes the messages. The
        /// handlers only capture the server's last message and error for logging. They are removed
        /// in finally so they are gone before SendMessageToSSHServer adds its own to the same
        /// client.
        /// </summary>
        private static async Task ConnectToSSHServer(PipeClient<string> client, string reason, ILogger log)
        {
            string sshMessage = null;
            Exception sshEx = null;
            void OnMessageReceived(object sender, ConnectionMessageEventArgs<string> args)
            {
                sshMessage = args.Message;
            }
            void OnExceptionOccurred(object sender, ExceptionEventArgs args)
            {
                sshEx = args.Exception;
            }
            client.MessageReceived += OnMessageReceived;
            client.ExceptionOccurred += OnExceptionOccurred;

            try
            {
                var attempts = 0;

                while (attempts < _connectionAttempts)
                {
                    if (attempts > 0)
                    {
                        await Task.Delay(_messageAttempts);
                    }

                    try
                    {
                        ++attempts;
                        log.Debug("SSH Credentials", $"Connecting with SSH server. Attempt {attempts}");
                        // Clears what the handlers captured on the previous attempt, so the log
                        // shows only this attempt.
                        sshEx = null;
                        sshMessage = null;
                        var sw = Stopwatch.StartNew();
                        await client.ConnectAsync();
                        // ConnectAsync can return without a connection. That counts as a failed
                        // attempt and is retried, and the last attempt throws instead.
                        if (!client.IsConnected)
                        {
                            // OnExceptionOccurred might not have been called so use proper exception handling
                            var msg = sshEx == null ? "No error was reported" : $"Error details : {sshEx.ToDetailedString()}";
                            if (attempts < _connectionAttempts)
                            {
                                log.Debug("SSH Credentials", $"Failed to connect to SSH server. {msg}. Retrying...");
                                continue;
                            }

                            throw new SshServerException(
                                $"Failed to connect to SSH server to {reason}:\n{msg}");
                        }

                        log.Debug("SSH Credentials",
                            $"Waited for {sw.ElapsedMilliseconds}ms for a connection to SSH server. Server message is {sshMessage ?? "not set"}. Attempting to send message.");
                        return;
                    }
                    catch (SshServerException)
                    {
                        // Passes the last-attempt exception from above through unchanged, so the
                        // general handler below does not wrap it again.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Other errors from ConnectAsync are retried the same way; on the fifth
                        // attempt only the exception's message goes into the new
                        // SshServerException.
                        if (attempts < _connectionAttempts)
                        {
                            log.Debug("SSH Credentials", $"An error occurred while connecting to SSH server. Error details: {e.ToDetailedString()}. Retrying...");
                            continue;
                        }

                        throw new SshServerException($"Failed to connect to SSH server to {reason} :\n{e.Message}");
                    }
                }
            }
            finally
            {
                client.MessageReceived -= OnMessageReceived;
                client.ExceptionOccurred -= OnExceptionOccurred;
            }
        }

        /// <summary>
        /// Writes message and waits for a reply, with up to ten attempts. It returns only when the
        /// reply's return code is "0" and otherwise throws SshServerException. Whichever handler
        /// fires first, a reply or a reported exception, sets the event, and WaitOne releases the
        /// loop then or after ten seconds.
        /// </summary>
        private static async Task SendMessageToSSHServer(PipeClient<string> client, string message, string messageAction, ILogger log)
        {
            string sshMessage = null;
            Exception sshEx = null;
            var serverResponseEvent = new ManualResetEvent(false);

            void OnMessageReceived(object sender, ConnectionMessageEventArgs<string> args)
            {
                sshMessage = args.Message;
                serverResponseEvent.Set();
            }
            void OnExceptionOccurred(object sender, ExceptionEventArgs args)
            {
                sshEx = args.Exception;
                serverResponseEvent.Set();
            }

            client.MessageReceived += OnMessageReceived;
            client.ExceptionOccurred += OnExceptionOccurred;

            try
            {
                var attempts = 0;

                while (attempts < _messageAttempts)
                {
                    if (attempts > 0)
                    {
                        await Task.Delay(_messageAttempts);
                    }

                    try
                    {
                        ++attempts;
                        sshEx = null;
                        sshMessage = null;
                        // Reset before each write so that a signal left over from the previous
                        // attempt is not taken as this attempt's reply.
                        serverResponseEvent.Reset();
                        var sw = Stopwatch.StartNew();
                        await client.WriteAsync(message);
                        // False means neither handler fired within ten seconds. sshMessage is then
                        // still null, so the return code stays "empty" and the attempt is retried
                        // below as a failure.
                        var messageSent = serverResponseEvent.WaitOne(_messageTimeoutInMilliSeconds);

                        // OnExceptionOccurred might not have been called so use proper exception handling
                        var msg = sshEx == null
                            ? (messageSent ? "No error was reported" : "Timed out!")
                            : $"Error details : {sshEx.ToDetailedString()}";

                        log.Debug("SSH Credentials", $"Waited for {sw.ElapsedMilliseconds}ms for a reply from SSH server. Server message is {sshMessage ?? "not set"}. {msg}.");

                        var parsedMsg = "There was no reply.";
                        var returnCode = "empty";
                        // The reply is split on "\n" by SplitOnFirstMatch: its result is used as
                        // the return code and its out value as the message text.
                        if (!string.IsNullOrWhiteSpace(sshMessage))
                        {
                            returnCode = sshMessage.SplitOnFirstMatch("\n", out var messageText);
                            // A blank code is set to "1", so a reply without a code can never pass
                            // the "0" check.
                            if (string.IsNullOrWhiteSpace(returnCode))
                            {
                                returnCode = "1";
                            }

                            parsedMsg = string.IsNullOrWhiteSpace(messageText)
                                ? $"Return code was {returnCode}. There was no message."
                                : $"Return code was {returnCode}. Message was: {messageText.Trim()}";
                        }

                        // A reported pipe exception causes a retry even if a reply was also
                        // captured; it takes precedence over the return code.
                        if (sshEx != null)
                        {
                            if (attempts < _messageAttempts)
                            {
                                log.Debug("SSH Credentials", $"Unable to {messageAction} with the SSH server: {parsedMsg} Error details: {sshEx.ToDetailedString()}. Retrying...");
                                continue;
                            }

                            throw new SshServerException(
                                $"Unable to {messageAction} with the SSH server:\n{sshEx.Message}. {parsedMsg}");
                        }

                        var retMsg = returnCode == "0"
                            ? $"Successful response received when sending message to {messageAction} with SSH server. {parsedMsg}"
                            : $"Failed to {messageAction} with SSH server. {parsedMsg}";
                        log.Debug("SSH Credentials", retMsg);
                        // Any code other than "0", including "empty" when there was no reply, is a
                        // failure. For example, a reply with code "2" is logged and retried, and
                        // on the tenth attempt it throws with the parsed text.
                        if (returnCode != "0")
                        {
                            if (attempts < _messageAttempts)
                            {
                                log.Debug("SSH Credentials", $"Failed to {messageAction} with SSH server. {parsedMsg}. Retrying...");
                                continue;
                            }

                            throw new SshServerException($"Failed to {messageAction} with SSH server. {parsedMsg}");
                        }

                        log.Debug("SSH Credentials", $"Finished sending message to {messageAction} with SSH server.");
                        return;
                    }
                    catch (SshServerException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // An unexpected exception, such as one from WriteAsync, ends the loop at
                        // once with no retry.
                        throw new SshServerException($"An error occurred while sending message to {messageAction} with the SSH server:\n{e.ToDetailedString()}");
                    }
                }
            }
            finally
            {
                client.MessageReceived -= OnMessageReceived;
                client.ExceptionOccurred -= OnExceptionOccurred;
            }
        }

        /// <summary>
        /// Uses a fresh client for a single register request. Every failure, whether in connecting,
        /// sending or disposing, ends as a debug log entry rather than an exception, so the caller
        /// sees no failure.
        /// </summary>
        private static async Task RegisterWithSSHServer(SshCredentials credentials, ILogger log)
        {
            var id = credentials.Id;
            log.Debug("SSH Credentials", "Registering credentials with id {0} with the SSH server.", id);

            var client = new PipeClient<string>(_pipeName, new SystemTextJsonFormatter());
            try
            {
                var messageAction = $"register credentials with id {id}";

                await ConnectToSSHServer(client, messageAction, log);

                // The command, id, password and home directory, one per line; the host name is not
                // sent.
                var message = $"{_registerCommand}\n{id}\n{credentials.Password}\n{credentials.HomeDir}";
                await SendMessageToSSHServer(client, message, messageAction, log);
            }
            catch (Exception e)
            {
                log.Debug("SSH Credentials", "An error occurred while registering credentials with id {0} with the SSH server: {1}", id, e.ToDetailedString());
            }
            finally
            {
                // Disposal has its own guard, so an error there is logged instead of escaping the
                // finally block.
                try
                {
                    log.Debug("SSH Credentials", "Disposing named pipe client for registering credentials with id {0} with the SSH server.", id);
                    await client.DisposeAsync();
                }
                catch (Exception ex)
                {
                    log.Debug("SSH Credentials", "An error occurred while disposing named piped client for registering credentials with id {0} with the SSH server: {1}", id, ex.ToDetailedString());
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as RegisterWithSSHServer with a two-line DELETE message, and
        /// likewise logs failures without throwing them.
        /// </summary>
        private static async Task DeleteFromSSHServer(string id, ILogger log)
        {
            log.Debug("SSH Credentials", "Deleting credentials with id {0} from the SSH server.", id);

            var client = new PipeClient<string>(_pipeName,
                new SystemTextJsonFormatter());
            try
            {
                var messageAction = $"delete credentials with id {id}";

                await ConnectToSSHServer(client, messageAction, log);

                var message = $"{_deleteCommand}\n{id}";
                await SendMessageToSSHServer(client, message, messageAction, log);
            }
            catch (Exception e)
            {
                log.Debug("SSH Credentials", "An error occurred while deleting credentials with id {0} from the SSH server: {1}", id, e.ToDetailedString());
            }
            finally
            {
                try
                {
                    log.Debug("SSH Credentials", "Disposing named pipe client for deleting credentials with id {0} from the SSH server.", id);
                    await client.DisposeAsync();
                }
                catch (Exception ex)
                {
                    log.Debug("SSH Credentials", "An error occurred while disposing named piped client for deleting credentials with id {0} from the SSH server: {1}", id, ex.ToDetailedString());
                }
            }
        }

        /// <summary>
        /// Reads what the server sent and splits it at the first CRLF: the characters before it
        /// form the result code and those after it form message. A NUL character ends parsing.
        /// Returns true only when the code is exactly "0"; for example, "0\r\nabc" gives true with
        /// message "abc", and "12\r\nbad" gives false with message "bad".
        /// </summary>
        private static bool TryReadResult(StreamReader r, out string message)
        {
            message = string.Empty;

            // Peek returns the next character as an int; it is only used to see whether anything
            // can be read.
            var messageLength = r.Peek();
            // A negative value means there is nothing to read and zero means the first character
            // is NUL; both return false with an empty message.
            if (messageLength < 1)
                return false; //Not Available yet

            //Get the data and put it in a char array
            var data = new StringBuilder();
            // Reads every character that is available without waiting for more.
            while (r.Peek() >= 0)
                data.Append((char)r.Read());
            var inBuffer = data.ToString().ToCharArray();

            var messageResult = string.Empty;
            var messageLine = false;

            // first byte is the result
            // see https://github.com/dotnet/runtime/blob/main/src/libraries/Common/src/Interop/Windows/NtDll/Interop.Errors.cs
            // any non-zero should be treated as a failure
            // last messages after a blank line with \r\n is "natural" message
            for (var i = 0; i < inBuffer.Length; i++)
            {
                if (inBuffer[i] == 0)
                    break;

                if (messageLine)
                {
                    message += inBuffer[i];
                }
                else
                {
                    // Only the first CRLF switches to the message part; any later CR and LF
                    // characters are kept in message.
                    if (inBuffer[i] == '\r' && i + 1 < inBuffer.Length && inBuffer[i + 1] == '\n')
                    {
                        messageLine = true;
                        // Skips the LF so that it is not copied into the message.
                        i++;
                    }
                    else
                    {
                        messageResult += inBuffer[i];
                    }
                }
            }

            return messageResult == "0";

        }

    }
}

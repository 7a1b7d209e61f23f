/*
 * Issues one-time credentials through a separate SSH server process reached over a local named
 * pipe, and keeps them in a static in-process dictionary. Each server call opens a new pipe
 * connection, writes a command and its arguments one per line, flushes, waits for the pipe to
 * drain, and then parses the reply with TryReadResult. A credential is added to the dictionary
 * only after the server accepts it, and it is removed only after the server confirms the delete,
 * so a server failure leaves the dictionary unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using SSHServerException = Continua.Modules.Builds.Agents.SSH.SshServerException;

namespace Continua.Modules.Builds.Agents.SSH
{
	public class Credential
	{
		public Credential(string id, string password, string hostName, string homeDir)
		{
			this.Id = id;
			this.Password = password;
			this.HostName = hostName;
			this.HomeDir = homeDir;           
		}
		public string Id { get; set; }
		public string Password { get; set; }
		public string HostName { get; set; }
		public string HomeDir { get; set; }
	}

	public static class CredentialCache
	{
		/// <summary>
		/// Keyed by Credential.Id. Add throws if the same id is added twice.
		/// </summary>
		private static readonly Dictionary<string, Credential> _cache = new Dictionary<string, Credential>();
		private const string PipeName = "ContinuaSSHServerPipe";
		private const string RegisterCommand = "REGISTER";
		private const string DeleteCommand = "DELETE";
		private const string GetKeyCommand = "GETPUBKEY";
		/// <summary>
		/// Sent as text on the registration line that follows the password.
		/// </summary>
		private const string MinutesToLive = "300";

		public static Credential GenerateNewCredential(string hostName, string homeDir)
		{
			// Both the id and the password are GUIDs in "N" format, which is 32 hex digits with no
			// hyphens.
			Credential credential = new Credential(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), hostName, homeDir);
			RegisterWithSSHServer(credential);
			// Reached only if registration did not throw.
			_cache.Add(credential.Id, credential);
			return credential;
		}

		public static void DeleteCredential(string id)
		{
			// If this throws, the cached entry stays. Removing an id that is not in the dictionary
			// does nothing.
			DeleteFromSSHServer(id);
			_cache.Remove(id);
		}

		public static string GetPublicKey()
		{
			using (var pipeClient = new NamedPipeClientStream(PipeName))
			{
				try
				{
					// Waits up to 3000 ms. Both failure paths are rethrown as SSHServerException.
					pipeClient.Connect(3000);
				}
				catch (TimeoutException)
				{
					throw new SSHServerException("Unable to connect to SSH server, client timed out. Check the " +
						"Continua SSH server is running.");
				}
				catch (Exception ex)
				{
					throw new SSHServerException("Unable to connect to SSH server. Check the Continua SSH server is running. \n" + ex.Message);
				}

				using (StreamReader sr = new StreamReader(pipeClient))
				using (StreamWriter sw = new StreamWriter(pipeClient))
				{
					sw.WriteLine(GetKeyCommand);
					sw.Flush();

					// Blocks until the server has read every written byte, so the reply is read
					// only after the whole request has been consumed.
					pipeClient.WaitForPipeDrain();

					string result;
					if (!TryReadResult(sr, out result))
					{
						throw new SSHServerException("Unable to get public key from the SSH server:\n" + result);
					}
					
					return result;
				}
			}
		}

		private static void RegisterWithSSHServer(Credential credential)
		{
			using (var pipeClient = new NamedPipeClientStream(PipeName))
			{
				try
				{
					pipeClient.Connect(3000);
				}
				catch (TimeoutException)
				{
					throw new SSHServerException("Unable to connect to SSH server, client timed out. Check the " +
						"Continua SSH server is running.");
				}
				catch (Exception ex)
				{
					throw new SSHServerException("Unable to connect to SSH server. Check the Continua SSH server is running. \n" + ex.Message);
				}

				using (StreamReader sr = new StreamReader(pipeClient))
				using (StreamWriter sw = new StreamWriter(pipeClient))
				{
					// The line order is the request format: command, id, password, lifetime, host
					// name, home directory.
					sw.WriteLine(RegisterCommand);
					sw.WriteLine(credential.Id);
					sw.WriteLine(credential.Password);
					sw.WriteLine(MinutesToLive);
					sw.WriteLine(credential.HostName);
					sw.WriteLine(credential.HomeDir);
					sw.Flush();

					pipeClient.WaitForPipeDrain();

					string result;
					if (!TryReadResult(sr, out result))
					{
						throw new SSHServerException("Unable to register credentials with the SSH server:\n" + result);
					}

					return;
				}
			}
		}

		private static void DeleteFromSSHServer(string id)
		{
			using (var pipeClient = new NamedPipeClientStream(PipeName))
			{
				// Unlike the other two calls, connection failures here are not wrapped in
				// SSHServerException.
				pipeClient.Connect(3000);
				using (StreamReader sr = new StreamReader(pipeClient))
				using (StreamWriter sw = new StreamWriter(pipeClient))
				{
					sw.WriteLine(DeleteCommand);
					sw.WriteLine(id);
					sw.Flush();

					pipeClient.WaitForPipeDrain();

					string result;
					if(!TryReadResult(sr, out result))
					{
						throw new SSHServerException("Unable to delete credentials from the SSH server:\n" + result);
					}

					return;
				}
			}
		}

		private static bool TryReadResult(StreamReader r, out string message)
		{
			message = "";

			// Peek returns -1 when no character can be read, so an empty reply counts as failure
			// with an empty message.
			int len = r.Peek();
			if (len < 1)
			{
				return false;
			}

			// Reads what is available; ReadToEnd would wait until the server closes the pipe.
			var data = new System.Text.StringBuilder();
			while (r.Peek() >= 0)
				data.Append((char)r.Read());
			char[] buffer = data.ToString().ToCharArray();

			string exitCode = string.Empty;
			bool gettingMessage = false;

			// The reply is the exit code, then CRLF, then the message, and parsing stops at the
			// first NUL character. For example, "0\r\nOK" gives exitCode "0" and message "OK",
			// while "1\r\nbad" gives message "bad" and returns false.
			for (int i = 0; i < buffer.Count(); i++)
			{
				if (buffer[i] == 0) { break; }

				if (gettingMessage)
				{
					message += buffer[i].ToString();
				}
				else if(buffer[i] == '\r' && i + 1 < buffer.Length && buffer[i + 1] == '\n')
				{
					// Don't start adding message until we skip next char
					gettingMessage = true;
					i++;
				}
				else
				{
					exitCode += buffer[i].ToString();
				}
			}

			// Any code other than exactly "0", including an empty code, counts as failure.
			return exitCode == "0";
		}
	}
}

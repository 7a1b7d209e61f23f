/*
 * Wraps a Docker command with an optional registry login and logout, and keeps the registry
 * password stored only in encrypted form. The plain password sits in a private field,
 * PrivateDockerRegistryPassword holds the ciphertext, and the public RegistryPassword getter shows
 * a mask instead of the real value. SetProtectedProperties decrypts the ciphertext into the field,
 * and UpdatePrivateProperties encrypts the field back unless it holds the mask or the not-copied
 * marker. GetCommandLines puts login, the GetCommandLine main command and logout in order, and
 * adds login and logout only when the username expands to something non-blank.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;
using Continua.Shared.Utils;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    public abstract class DockerActionWithRegistry : DockerActionBase
    {
	    /// <summary>
		/// The Docker registry password to use.
		/// </summary>
		private string _dockerRegistryPassword;

		/// <summary>
		/// The Docker registry server.
		/// </summary>
		[DataMember(Order = 20)]
		[PlugInProperty(
			"Registry",
			"Registry Server",
			"Registry",
			Order = 20,
			Expandable = true, Type = PlugInPropertyType.Text,
			Description = "The URL or server name to the registry to upload the image to. Leave blank to use Docker Hub.",
			PlaceHolderText = "https://index.docker.io/v1/")]
		public string RegistryServer { get; set; }

		/// <summary>
		/// The Docker registry username to use.
		/// </summary>
		[DataMember(Order = 21)]
		[PlugInProperty(
			"Registry",
			"Username",
			"Registry",
			Order = 21,
			Expandable = true, Type = PlugInPropertyType.Text,
			IsUserNameField = true,
			Description = "Username for the registry account.",
			PlaceHolderText = "timmy")]
		public string RegistryUsername { get; set; }

		/// <summary>
		/// The Docker registry password to use.
		/// </summary>
		[DataMember(Order = 22)]
		[PlugInProperty(
			"Registry",
			"Password", "Registry",
			Order = 22,
			Expandable = true, Type = PlugInPropertyType.Password,
			HasAssociatedUserNameField = true,
			Description = "Password for the registry account.",
			PlaceHolderText = "******")]
		public string RegistryPassword
		{
			// Null and the not-copied marker pass through unchanged. Any other value, such as
			// "secret", reads as "**********", so the real password never leaves through this
			// property.
			get { return _dockerRegistryPassword == null || _dockerRegistryPassword == "_ʘʘ_(Not Copied)_ʘʘ_" ? _dockerRegistryPassword : "**********"; }
			set { _dockerRegistryPassword = value; }
		}

		/// <summary>
		/// The encrypted Docker registry password.
		/// </summary>
		[DataMember(Order = 4)]
		[PrivateField]
		public string PrivateDockerRegistryPassword { get; set; }

		
		public override void SetProtectedProperties()
		{
			// The field is null when no ciphertext is stored.
			_dockerRegistryPassword = PrivateDockerRegistryPassword?.TryDecrypt();
		}

		public override void UpdatePrivateProperties()
		{
			// Skipping the mask and the marker keeps a value that was only echoed back from
			// replacing the stored ciphertext with an encrypted mask.
			if (_dockerRegistryPassword != null &&
				_dockerRegistryPassword != "**********" &&
				_dockerRegistryPassword != "_ʘʘ_(Not Copied)_ʘʘ_")
			{
				PrivateDockerRegistryPassword = _dockerRegistryPassword.Encrypt();
			}
		}

		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			// The match ignores case, so "registrypassword" also matches. The caller receives the
			// ciphertext, not the plain password.
			if (propertyName.Equals(nameof(RegistryPassword), StringComparison.OrdinalIgnoreCase))
			{
				value = PrivateDockerRegistryPassword;
				return true;
			}

			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals(nameof(RegistryPassword), StringComparison.OrdinalIgnoreCase))
			{
				// The marker means no password was supplied. Returning false leaves the existing
				// ciphertext untouched.
				if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
				{
					return false;
				}

				PrivateDockerRegistryPassword = value.Encrypt();
				return true;
			}

			return base.SetProtectedPropertyValue(propertyName, value);
		}

		public override void OnDeserialized()
		{
			// If the deserialized RegistryPassword held a real value, it is encrypted here. A mask
			// or marker keeps the stored ciphertext.
			UpdatePrivateProperties();
		}

		protected override SortedDictionary<int, (string, ProcessArguments)> GetCommandLines(IBuildSteppingContext context)
		{
			// A SortedDictionary enumerates by key, so keys 1, 2 and 3 fix the order as login,
			// main, logout. With no username, only key 2 is present.
			var commandLines = new SortedDictionary<int, (string title, ProcessArguments arguments)>();
			var loginArguments = GetLoginCommandLine(context);
			if (loginArguments != null)
				commandLines.Add(1, ("login", loginArguments));
			var mainArguments = GetCommandLine(context);
			commandLines.Add(2, ("main", mainArguments));
			// A logout is issued only when a login was, so a run without credentials has no logout
			// step.
			if (loginArguments != null)
			{
				var logoutArguments = GetLogoutCommandLine(context);
				commandLines.Add(3, ("logout", logoutArguments));
			}
			return commandLines;
		}

		protected override void LogCommandDescription(IBuildSteppingContext context, string commandName)
		{
			switch (commandName)
			{
				case "login":
					// Each case writes a blank line and then a heading, and the base logging
					// follows.
					context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty, true));
					context.SendLogMessage(new Message(MessageStatusType.Information, "Logging into Docker registry", true));
					break;
				case "logout":
					context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty, true));
					context.SendLogMessage(new Message(MessageStatusType.Information, "Logging out of Docker registry", true));
					break;
				default:
					context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty, true));
					context.SendLogMessage(new Message(MessageStatusType.Information, "Running main Docker command", true));
					break;
			}
			base.LogCommandDescription(context, commandName);
		}

		private ProcessArguments GetLoginCommandLine(IBuildSteppingContext context)
		{
			var processArguments = new ProcessArguments();
			processArguments.Add("login");
			// A blank expanded username turns off login altogether, and the caller then drops
			// logout as well.
			var registryUsername = context.ExpandSafeString(RegistryUsername, "Registry Username");
			if (string.IsNullOrWhiteSpace(registryUsername))
			{
				// Registry username is not required, if not supplied we won't do any registry login
				return null;
			}
			processArguments.AddWithValue("--username", registryUsername);
			
			// The password is decrypted from the stored ciphertext rather than taken from the
			// field. It is passed through stdin with --password-stdin, so it stays off the process
			// arguments.
			var registryPassword = context.ExpandSafeString(PrivateDockerRegistryPassword.Decrypt(), "Registry Password");
			if (string.IsNullOrWhiteSpace(registryPassword))
				throw new ValidationException("The Registry Username was provided but the Registry Password is missing");
			processArguments.TextToWriteToStdIn = registryPassword;
			processArguments.Add("--password-stdin");

			var registryServer = context.ExpandSafeString(RegistryServer, "Registry URL");
			processArguments.Add(registryServer);

			return processArguments;
		}

		private ProcessArguments GetLogoutCommandLine(IBuildSteppingContext context)
		{
			var processArguments = new ProcessArguments();
			processArguments.Add("logout");
			
			var registryServer = context.ExpandSafeString(RegistryServer, "Registry URL");
			processArguments.Add(registryServer);
			
			return processArguments;
		}

		public override bool Validate(IExpansionContext context)
		{
			// The check applies only when a username is set and a password value was assigned. A
			// null field skips it, while a blank value or the not-copied marker is rejected.
			if (!string.IsNullOrWhiteSpace(RegistryUsername) && _dockerRegistryPassword != null)
			{
				if (string.IsNullOrWhiteSpace(_dockerRegistryPassword) || _dockerRegistryPassword == "_ʘʘ_(Not Copied)_ʘʘ_")
				{
					throw new ValidationException("The Registry Password is blank");
				}
			}
			
			return base.Validate(context);
		}
	}
}

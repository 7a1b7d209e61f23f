/*
 * Base for build actions that run the Azure CLI, placing a main command from a derived class
 * between optional login and logout commands. GetCommandLines builds the ordered command set, and
 * the login and logout arguments come from the credential and subscription settings. The command
 * names "login", "main" and "logout" are then matched by the logging, output-handling and
 * result-interpreting overrides. The password and client secret are stored encrypted in private
 * serialized properties, while the public properties hold plain or masked text;
 * SetProtectedProperties, UpdatePrivateProperties and OnDeserialized move values between the two
 * forms. Shared helpers let derived classes append common arguments, log values read from JSON
 * output and set build variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Azure
{
	/// <summary>
	///     Required stuff for enabling DataContract serialization/deserialization.
	///     Serialized objects are persisted, so changing property names will break older serialized plug-ins.
	///     See http://msdn.microsoft.com/en-us/library/ms729813.aspx for tips and tricks on creating serializable objects.
	///     DO NOT FORGET to also specify [KnownType]s if you have members that are not defined in the Current Assembly.
	/// </summary>
	[DataContract]
	public class AzureActionBase : BuildExecuteAction
	{
		/// <summary>
		/// Resource group pattern: one or more hyphens, word characters, dots, underscores or
		/// parentheses, then a final character that is not a dot. For example "my-rg1" matches
		/// ("my-rg" then "1"), while "my-rg." fails because it ends in a dot, and any match is at
		/// least two characters long.
		/// </summary>
		protected const string ResourceGroupRegexPattern = @"^[-\w\._\(\)]+[^\.]$";
		/// <summary>
		/// The message repeats the pattern above, with its backslashes escaped for a regular string
		/// literal, so it displays the same expression.
		/// </summary>
		protected const string ResourceGroupValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$";

		/// <summary>
		/// Accepts any string, including the empty one, that has no whitespace, '&lt;', '&gt;' or
		/// '?'; "/subscriptions/abc" passes and "a b" fails.
		/// </summary>
		protected const string ResourceIDRegexPattern = "^[^<>?\\s]*$";
		protected const string ResourceIDValidationMessage = " cannot contain space, >, < or ?.";

		/// <summary>
		/// One or more lowercase letters and digits only: "store01" matches, while "Store01" and
		/// "store-01" fail.
		/// </summary>
		protected const string AccountNameRegexPattern = @"^[a-z\d]+$";
		protected const string AccountNameValidationMessage = " can only contain lowercase alphanumeric characters without spaces.";

		/// <summary>
		/// Like the account name pattern but also allows hyphens anywhere, even first or last, so
		/// both "my-container" and "-x" match.
		/// </summary>
		protected const string StorageContainerNameRegexPattern = @"^[a-z\d\-]+$";
		protected const string StorageContainerNameValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces.";

		/// <summary>
		/// Needs at least three characters, with a letter or digit at each end and hyphens only
		/// inside: "a-b" matches, "ab" is too short, and "-ab" fails.
		/// </summary>
		protected const string FileShareNameRegexPattern = @"^[a-z\d][a-z\d\-]+[a-z\d]$";
		protected const string FileShareNameValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.";

		/// <summary>
		/// Greedy match from the first '{' to the last '}' on one line, since '.' does not cross
		/// newlines without the Singleline option.
		/// </summary>
		protected const string JsonPattern = @"\{.*\}";

		public AzureActionBase()
			: base()
		{
			// Deliberately left empty
		}


		#region Login

		/// <summary>
		/// Expanded and anchored to the workspace in GetWorkingDirectory.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Settings", "Working Folder", Order = 3, IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Optional working folder for running the executable. Defaults to the workspace folder.", PlaceHolderText = "$Workspace$")]
		public virtual string WorkingFolder { get; set; }

		/// <summary>
		/// GetCommandLines checks this array for Login and Logout to decide whether to wrap the
		/// main command; a null or empty array runs only the main command.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Settings", "Authentication Actions", Order = 4, Default = "Login,Logout", Type = PlugInPropertyType.MultipleSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Choose whether to log in to Azure before running the command and logout after running the command.", PlaceHolderText = "$Workspace$")]
		public virtual AzureAuthenticationAction[] AuthenticationActions { get; set; }

		/// <summary>
		/// Added as --subscription to login, logout and, through AppendCommonArgs, the main
		/// command, but only when it expands to non-blank text.
		/// </summary>
		[DataMember(Order = 50)]
		[PlugInProperty("General", "Subscription", Group = "Settings", Order = 50, Expandable = true, Type = PlugInPropertyType.Text, Description = "Name or ID of the subscription. Leave blank for default. [--subscription]")]
		public virtual string Subscription { get; set; }

		/// <summary>
		/// Chooses the credential set that login and logout use: SPNameOrUrl, SPClientSecret,
		/// Tenant and UseCertSnIssuer when true, Username and Password when false.
		/// </summary>
		[DataMember(Order = 60)]
		[PlugInProperty("Credentials", "Sign in/out using service principal [login --service-principal]", Order = 60, Group = "Authentication", Type = PlugInPropertyType.Boolean, PlaceHolderText = @"user@mail.example")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.ContainsOneOf, "Login,Logout")]
		public bool ServicePrinciple { get; set; }

		[DataMember(Order = 61)]
		[PlugInProperty("Credentials", "Username", Order = 61, Group = "Authentication", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, IsUserNameField = true, Description = "[login|logout --username]")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.ContainsOneOf, "Login,Logout")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "False")]
		public string Username { get; set; }

		/// <summary>
		/// Backing field holding the plain password, the protected placeholder, or null; the public
		/// getter never returns plain text.
		/// </summary>
		private string _password;

		[DataMember(Order = 62)]
		[PlugInProperty("Credentials", "Password", Order = 62, Group = "Authentication", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, PlaceHolderText = "******", Description = "User's password [login --password]")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.Contains, "Login")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "False")]
		public string Password
		{
			// Null and the placeholder come back unchanged, and any other value is masked as ten
			// asterisks, so a stored "secret" reads as "**********". Because Password is also a
			// data member, a serialized copy carries the mask, which UpdatePrivateProperties
			// ignores.
			get => _password == null || _password == BuildAction.ProtectedPropertyPlaceHolder ? _password : "**********";

			set => _password = value;
		}

		/// <summary>
		/// Encrypted form of the password; the login command decrypts this, not the public Password
		/// property.
		/// </summary>
		[DataMember(Order = 63)]
		[PrivateField]
		public string PrivatePassword { get; set; }

		[DataMember(Order = 64)]
		[PlugInProperty("Credentials", "Name or URL", Order = 64, Group = "Authentication", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, IsUserNameField = true, Description = "The URL or name associated with the service principal. [login|logout --username]")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.ContainsOneOf, "Login,Logout")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "True")]
		public string SPNameOrUrl { get; set; }

		/// <summary>
		/// Backing field for SPClientSecret, following the same plain, placeholder or null rules as
		/// _password.
		/// </summary>
		private string _clientSecretOrPem;

		[DataMember(Order = 65)]
		[PlugInProperty("Credentials", "Client Secret or Certificate", Order = 65, Group = "Authentication", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Description = "Client secret or a pem file with key and public X509 certificate used to create the service principal. [login --password]", PlaceHolderText = "******")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.Contains, "Login")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "True")]
		public string SPClientSecret
		{
			// Same masking as Password: anything but null or the placeholder reads back as ten
			// asterisks.
			get => _clientSecretOrPem == null || _clientSecretOrPem == BuildAction.ProtectedPropertyPlaceHolder ? _clientSecretOrPem : "**********";

			set => _clientSecretOrPem = value;
		}

		/// <summary>
		/// Encrypted client secret, decrypted only when the login command line is built.
		/// </summary>
		[DataMember(Order = 66)]
		[PrivateField]
		public string PrivateSPClientSecret { get; set; }

		[DataMember(Order = 67)]
		[PlugInProperty("Credentials", "Tenant", Order = 67, Group = "Authentication", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, Description = "The tenant associated with the service principal, as either an .onmicrosoft.com domain or Azure object ID." +
				"<br/>[login --tenant]", PlaceHolderText = "00000000-0000-0000-0000-000000000000")]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.Contains, "Login")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "True")]
		public string Tenant { get; set; }

		[DataMember(Order = 68)]
		[PlugInProperty("Credentials", "Use certificate SN issuer [login --use-cert-sn-issuer]", Order = 68, Group = "Authentication", Type = PlugInPropertyType.Boolean)]
		[VisibilityRule("AuthenticationActions", PlugInRuleOperator.Contains, "Login")]
		[VisibilityRule("ServicePrinciple", PlugInRuleOperator.EqualTo, "True")]
		public bool UseCertSnIssuer { get; set; }

		#endregion

		#region Options

		/// <summary>
		/// Verbose and Debug add --verbose or --debug through AppendCommonArgs; Normal also hides
		/// the login command's standard output in HandleProcessOutput.
		/// </summary>
		[DataMember(Order = 80)]
		[PlugInProperty("Options", "Log Level", Order = 80, Group = "Options", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Normal")]
		public virtual AzureLogLevel LogLevel { get; set; }

		[DataMember(Order = 102)]
		[PlugInProperty("Options", "No Response Timeout (in seconds)", Default = "0", Order = 102, IsRequired = false, Group = "Options", UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Description = "How many seconds to wait for the Azure commands to respond with output before timing out. Leave zero to wait until the main timeout.")]
		public override int NoOutputTimeoutInSeconds { get; set; }

		/// <summary>
		/// Gets a set of property collectors for the most common scenarios.
		/// Only builds using your custom private agent or cluster will make use of these property collectors.
		/// <para>Builds will use the first collector in the list by default.</para>
		/// </summary>
		/// <returns>A set of the most common property collectors</returns>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors() =>
				new[] {
						new PropertyCollectorDefinition (new Guid("{88941C0A-2D06-4463-BAB5-8D5EC16146CE}"),
								"Azure.CLI.Default",
								"Default property collector for Azure CLI.",
								new PathFinderPlugIn {
										Executable = "az.cmd",
										PropertyName = "Path",
										SearchPaths = new[]
										{
                                                "%PATH%",
                                                "%PROGRAMFILES(x86)%\\Microsoft SDKs\\Azure\\CLI2\\wbin"
                                        }
                                }) };

		/// <summary>
		/// Gets the pattern of property collector names that this plug-in will be interested in.
		/// If you return a bad pattern the property collector will never be run.
		/// </summary>
		/// <remarks>
		/// For example if you return "^MyPropertyCollectors\." then only collectors named
		/// MyPropertyCollectors.Default or MyPropertyCollectors.AnythingYouLike will run it.
		/// </remarks>
		public override string PropertyCollectorPattern => @"^Azure\.Cli(?:\.|$)";

        #endregion

        /// <summary>
        /// Expands variables in WorkingFolder, reporting problems under the "Working Folder" label,
        /// then anchors the resulting path to the workspace.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			string path = context.ExpandSafeString(WorkingFolder, "Working Folder");
			return context.AnchorPathToWorkspace(path);
		}

		/// <summary>
		/// Keys 1, 10 and 20 fix the run order because a SortedDictionary enumerates by key: login,
		/// then main, then logout, whichever of them are present. The name paired with each command
		/// line is what LogCommandDescription, OnInterpretResult and HandleProcessOutput match on.
		/// </summary>
		protected override SortedDictionary<int, (string, ProcessArguments)> GetCommandLines(IBuildSteppingContext context)
		{
			var commands = new SortedDictionary<int, (string, ProcessArguments)>();


			// Comparing with true treats a null AuthenticationActions array as no login.
			if (AuthenticationActions?.Contains(AzureAuthenticationAction.Login) == true)
			{
				// Every Azure command is preceded by an authentication login command.
				var loginCommandLine = GetLoginCommandLine(context);
				commands.Add(1, ("login", loginCommandLine));
			}

			// The main command will have its command line generated and added by child classes.
			var mainCommandLine = GetCommandLine(context);
			// The main command is always added, with or without authentication around it.
			commands.Add(10, ("main", mainCommandLine));

			if (AuthenticationActions?.Contains(AzureAuthenticationAction.Logout) == true)
			{
				// Once done, Azure commands are followed by a logout command.
				var logoutCommandLine = GetLogoutCommandLine(context);
				commands.Add(20, ("logout", logoutCommandLine));
			}

			return commands;
		}

		/// <summary>
		/// Builds "login --output json" plus credential arguments; the JSON output is what
		/// OnInterpretResult parses after a successful login. Each optional argument is added only
		/// when its expanded value is non-blank.
		/// </summary>
		private ProcessArguments GetLoginCommandLine(IBuildSteppingContext context)
		{
			var commandArgs = new ProcessArguments();
			commandArgs.Add("login");
			commandArgs.AddWithValue("--output", "json");

			if (ServicePrinciple)
			{
				commandArgs.Add("--service-principal");
				string spNameOrUrl = context.ExpandSafeString(SPNameOrUrl, "Name or URL");
				if (!string.IsNullOrWhiteSpace(spNameOrUrl))
				{
					commandArgs.AddWithValue("--username", spNameOrUrl, quote: QuoteType.Always);
				}

				// The stored secret is decrypted before expansion, and the --password argument is
				// added with secret: true and AutoDouble quoting, unlike the other values, which
				// are always quoted.
				string secret = context.ExpandSafeString(PrivateSPClientSecret.Decrypt(), "Client Secret or Certificate");
				if (!string.IsNullOrWhiteSpace(secret))
				{
					commandArgs.AddWithValue("--password", secret, quote: QuoteType.AutoDouble, secret: true);
				}

				string tenant = context.ExpandSafeString(Tenant, nameof(Tenant));
				if (!string.IsNullOrWhiteSpace(tenant))
				{
					commandArgs.AddWithValue("--tenant", tenant, quote: QuoteType.Always);
				}

				if (UseCertSnIssuer)
				{
					commandArgs.Add("--use-cert-sn-issuer");
				}
			}
			else
			{
				string username = context.ExpandSafeString(Username, nameof(Username));
				if (!string.IsNullOrWhiteSpace(username))
				{
					commandArgs.AddWithValue("--username", username, quote: QuoteType.Always);
				}

				// The expansion label is nameof(Password), while the value itself comes from
				// decrypting PrivatePassword.
				string password = context.ExpandSafeString(PrivatePassword.Decrypt(), nameof(Password));
				if (!string.IsNullOrWhiteSpace(password))
				{
					commandArgs.AddWithValue("--password", password, quote: QuoteType.Always, secret: true);
				}
			}

			string subscription = context.ExpandSafeString(Subscription, nameof(Subscription));
			if (!string.IsNullOrWhiteSpace(subscription))
			{
				commandArgs.AddWithValue("--subscription", subscription, quote: QuoteType.Always);
			}

			return commandArgs;
		}

		/// <summary>
		/// Logout takes only the identity and subscription, with no secret. For example, with
		/// ServicePrinciple true, SPNameOrUrl "app-sp" and no subscription, the arguments are
		/// logout and --username with the quoted value app-sp.
		/// </summary>
		private ProcessArguments GetLogoutCommandLine(IBuildSteppingContext context)
		{
			var commandArgs = new ProcessArguments();
			commandArgs.Add("logout");

			string username = ServicePrinciple
					? context.ExpandSafeString(SPNameOrUrl, "Name or URL")
					: context.ExpandSafeString(Username, nameof(Username));
			if (!string.IsNullOrWhiteSpace(username))
			{
				commandArgs.AddWithValue("--username", username, quote: QuoteType.Always);
			}

			string subscription = context.ExpandSafeString(Subscription, nameof(Subscription));
			if (!string.IsNullOrWhiteSpace(subscription))
			{
				commandArgs.AddWithValue("--subscription", subscription, quote: QuoteType.Always);
			}

			return commandArgs;
		}

		/// <summary>
		/// Derived classes can call this while building the main command to add the subscription, a
		/// verbosity switch and JSON output; Normal log level adds no verbosity switch.
		/// </summary>
		protected virtual void AppendCommonArgs(ProcessArguments commandArgs, IBuildSteppingContext context)
		{
			string subscription = context.ExpandSafeString(Subscription, nameof(Subscription));
			if (!string.IsNullOrWhiteSpace(subscription))
			{
				commandArgs.AddWithValue("--subscription", subscription, quote: QuoteType.Always);
			}

			if (LogLevel == AzureLogLevel.Verbose)
			{
				commandArgs.Add("--verbose");
			}
			else if (LogLevel == AzureLogLevel.Debug)
			{
				commandArgs.Add("--debug");
			}

			commandArgs.AddWithValue("--output", "json");
		}

		/// <summary>
		/// Returns null when result is null or the path matches nothing, because SelectToken with
		/// errorWhenNoMatch false yields null instead of throwing. Dotted paths reach nested
		/// properties: "user.name" reads the name inside the user object. Blank values are returned
		/// but not logged.
		/// </summary>
		protected string ExtractAndOutputJsonValue(IBuildSteppingContext context, JObject result, string description, string path)
		{
			if (result == null)
			{
				return null;
			}

			var tokenValue = result.SelectToken(path, false);
			if (tokenValue == null)
			{
				return null;
			}
			string value = tokenValue.ToString();

			if (!string.IsNullOrWhiteSpace(value))
			{
				context.SendLogMessage(new Message(MessageStatusType.Information, description + ":\t" + value));
			}

			return value;
		}

		/// <summary>
		/// A null value or a blank name is skipped silently, but an empty string value is still
		/// set. The second tuple item holds the messages from setting the variable, which are
		/// logged with errors shown as warnings.
		/// </summary>
		protected void SetVariableValue(IBuildSteppingContext context, string variableName, string value)
		{
			if (string.IsNullOrWhiteSpace(variableName) || value == null)
			{
				return;
			}

			context.SendLogMessage(new Message(MessageStatusType.Information, $"Setting variable '{variableName}' to '{value}'"));
			var messages = context.SetBuildVariable(variableName, value).Item2;
			context.LogMessagesWithErrorsAsWarnings(messages);
		}

		/// <summary>
		/// Fills the backing fields from the encrypted private properties, so the public getters
		/// then show the mask or placeholder.
		/// </summary>
		public override void SetProtectedProperties()
		{
			_password = PrivatePassword?.TryDecrypt();
			_clientSecretOrPem = PrivateSPClientSecret?.TryDecrypt();
		}

		/// <summary>
		/// Encrypts a backing value only when it looks like new input. Null, the ten-asterisk mask
		/// and the placeholder are skipped, leaving the existing encrypted value in place, so a
		/// round trip through the masked getter never replaces the real secret with asterisks.
		/// </summary>
		public override void UpdatePrivateProperties()
		{
			if (_password != null && _password != "**********" && _password != ProtectedPropertyPlaceHolder)
			{
				PrivatePassword = _password.Encrypt();
			}

			if (_clientSecretOrPem != null && _clientSecretOrPem != "**********" && _clientSecretOrPem != ProtectedPropertyPlaceHolder)
			{
				PrivateSPClientSecret = _clientSecretOrPem.Encrypt();
			}
		}

		/// <summary>
		/// Names match case-insensitively, so "password" or "SPCLIENTSECRET" return the encrypted
		/// private value; any other name goes to the base class.
		/// </summary>
		public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
			{
				value = PrivatePassword;
				return true;
			}
			else if (propertyName.Equals(nameof(SPClientSecret), StringComparison.OrdinalIgnoreCase))
			{
				value = PrivateSPClientSecret;
				return true;
			}

			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// The placeholder returns false and leaves the stored secret as it was; any other value
		/// for these two names, including the mask, is encrypted and stored. Other names defer to
		/// the base class.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
			{
				if (value == BuildAction.ProtectedPropertyPlaceHolder)
				{
					return false;
				}
				PrivatePassword = value.Encrypt();
				return true;
			}
			else if (propertyName.Equals(nameof(SPClientSecret), StringComparison.OrdinalIgnoreCase))
			{
				if (value == BuildAction.ProtectedPropertyPlaceHolder)
				{
					return false;
				}
				PrivateSPClientSecret = value.Encrypt();
				return true;
			}

			return base.SetProtectedPropertyValue(propertyName, value);
		}

		/// <summary>
		/// Whatever was deserialized into the backing fields is re-encrypted if it is new text,
		/// while a deserialized mask or placeholder is skipped.
		/// </summary>
		public override void OnDeserialized()
		{
			// Update the private properties based on the public [protected] properties
			UpdatePrivateProperties();
		}

		/// <summary>
		/// Each command gets a blank line and a heading, and any name other than "login" or
		/// "logout" is treated as the main command.
		/// </summary>
		protected override void LogCommandDescription(IBuildSteppingContext context, string commandName)
		{
			// In case the user knows nothing on the subject we give explanations for the different commands.
			switch (commandName)
			{
				case "login":
					{
						context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty));
						context.SendLogMessage(new Message(MessageStatusType.Information, "Logging into Azure"));
						break;
					}
				case "logout":
					{
						context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty));
						context.SendLogMessage(new Message(MessageStatusType.Information, "Logging out of Azure"));
						break;
					}
				default:
					{
						context.SendLogMessage(new Message(MessageStatusType.Information, string.Empty));
						context.SendLogMessage(new Message(MessageStatusType.Information, "Running main Azure command"));
						break;
					}
			}

			base.LogCommandDescription(context, commandName);
		}

		/// <summary>
		/// Extra parsing happens only for a login that the base call already judged successful;
		/// every other result passes through unchanged.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
		{
			var result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

			// If nothing is interesting in the output from the command
			if (!result || commandName != "login")
			{
				return result;
			}

			try
			{
				var resultJson = consoleOutput.ExtractFirstJsonObject();
				if (resultJson == null)
				{
					// A login whose output holds no JSON object counts as failed, even though the
					// base result succeeded.
					return false;
				}

				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

				ExtractAndOutputJsonValue(context, resultJson, "Cloud Name", "cloudName");
				// In the login JSON, "name" is reported as the subscription and the nested
				// "user.name" as the user.
				ExtractAndOutputJsonValue(context, resultJson, "Subscription", "name");
				ExtractAndOutputJsonValue(context, resultJson, "State", "state");
				ExtractAndOutputJsonValue(context, resultJson, "Tenant ID", "tenantId");
				ExtractAndOutputJsonValue(context, resultJson, "User", "user.name");

				context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
			}
			catch (JsonReaderException e)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + e.Message));
				return false;
			}

			return true;
		}

		/// <summary>
		/// At Normal log level, the login command's standard output is dropped by returning null.
		/// Error and warning output, and all output at Verbose or Debug, goes to the base handler.
		/// </summary>
		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
		{
			// Suppressing logging of output from login command in normal log level
			if (!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "login")
			{
				return null;
			}

			return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
		}
	}
}

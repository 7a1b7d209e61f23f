/*
 * Builds the command line that runs the signing tool's update verb against a signing server, and
 * chooses the folder that process starts in. GetWorkingDirectory prefers the folder of the
 * executable path from the base class and falls back to the workspace path. GetCommandLine expands
 * and checks the server URL, logs each problem and then throws one ValidationException. It then
 * adds the verb, the server, options that differ from their defaults, the base class's common
 * arguments and the verbose flag.
 */
using System;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Only the Options and Environment groups get an explicit order; Server and Settings
    /// properties are placed by their own Order values.
    /// </summary>
    [DataContract]
    [PlugIn("Signing", "Signotaur Update", DefaultInstanceName = "Signotaur Update [${SignServer}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions." + nameof(ActionResources), HelpUrlKey = nameof(ActionResources.SignotaurUpdateActionHelp))]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class SignotaurUpdateAction : SignotaurBaseAction
    {
        public SignotaurUpdateAction()
        {
        }

        /// <summary>
        /// Not marked required as a plug-in property, but GetCommandLine rejects an empty,
        /// non-absolute or non-HTTPS value after expansion.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Server", "Signing Server URL", Order = 2,
            Description = "The URL of the Signotaur server to download the update from. [--sign-server]",
            HoverInformation =
                "<strong>Resolution priority:</strong><br/>" +
                "1. This field (maps to <code>--sign-server</code>)<br/>" +
                "2. <code>SIGNOTAUR_SERVER</code> environment variable<br/>" +
                "3. Config file (<code>%USERPROFILE%\\.signotaur\\config.json</code>)<br/><br/>" +
                "The URL must use HTTPS.",
            PlaceHolderText = @"https://signserver:81", Expandable = true)]
        public string SignServer { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Allow untrusted server SSL certificate", Order = 3,
            Type = PlugInPropertyType.Boolean,
            Description =
                "Allows updating using a Signotaur server that is bound to an untrusted or invalid certificate. [--allow-untrusted]",
            HoverInformation =
                "Use this option with caution, as it may expose you to security risks.",
            Default = "False")]
        public bool AllowUntrusted { get; set; }

        /// <summary>
        /// SourceHash is the default and adds nothing to the command line. Any other selection adds
        /// --update-mode.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Update Mode", Type = PlugInPropertyType.Selection, Order = 4,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "SourceHash",
            Description =
                "Choose 'Version' to update to every new release, or 'SourceHash' (default) to update only when the source code hash differs (e.g. when there are changes).. [--update-mode]")]
        public UpdateMode UpdateMode { get; set; }

        /// <summary>
        /// Only a value other than 1 is written, so 3 gives --retries-on-failure 3.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Retries", Group = "Options", Order = 5, UseSmallInputBox = true,
            Type = PlugInPropertyType.Numeric,
            Description = "Number of times to retry update on failure. [--retries-on-failure]",
            Default = "1")]
        public int NumberOfRetriesOnFailure { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty("Options", "Verbose logging", Group = "Options", Order = 55,
            Type = PlugInPropertyType.Boolean,
            Description = "Log detailed output of the update process. [--verbose]", Default = "False")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Overrides the base class to use the directory containing this executable as the working directory instead of using the workspace root.
        /// </summary>
        public override string WorkingFolder { get; set; }

        /// <summary>
        /// Returns the directory of the path from GetExecutablePath when that path is non-blank, so
        /// the tool runs from its own folder. Otherwise it uses the workspace path from the
        /// context. The overridden WorkingFolder setting is not read here.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Try to determine the directory containing this executable
            var executablePath = GetExecutablePath(context);

            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                // Get the directory containing the executable
                return Path.GetDirectoryName(executablePath);
            }

            // Use the source code path if we can determine it
            return context.GetWorkspacePath();
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var validationNoticed = false;
            var args = new ProcessArguments(" ");
            string signingServerUrl = null;

            try
            {
                // If expansion throws, signingServerUrl stays null, and the required check below
                // also logs, giving two errors for one bad expression.
                signingServerUrl = context.ExpandSafeString(SignServer, "Signing Server URL");
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                validationNoticed = true;
            }

            if (string.IsNullOrWhiteSpace(signingServerUrl))
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Signing Server URL is required", true), false);
                validationNoticed = true;
            }
            else
            {
                // check if the server URL is a valid URL
                if (!Uri.TryCreate(signingServerUrl, UriKind.Absolute, out var serverUrl) || serverUrl == null)
                {
                    context.SendLogMessage(
                        new Message(MessageStatusType.Error, "Signing Server URL is invalid",
                            true),
                        false);
                    validationNoticed = true;
                }
                else if (!string.Equals(serverUrl.Scheme, "https", StringComparison.InvariantCultureIgnoreCase))
                {
                    context.SendLogMessage(
                        new Message(MessageStatusType.Error, "Signing Server URL must be https",
                            true),
                        false);
                    validationNoticed = true;
                }
            }

            // Throwing before any argument is built means signingServerUrl is a non-blank string
            // by the time Trim is called below.
            if (validationNoticed)
            {
                throw new ValidationException("One or more required fields are missing or invalid");
            }

            // The update verb is the first token, followed by the trimmed server URL, which is
            // added without quoting.
            args.Add("update", QuoteType.None);
            args.AddWithValue("--sign-server", signingServerUrl.Trim(), QuoteType.None);

            if (UpdateMode != UpdateMode.SourceHash)
            {
                args.AddWithValue("--update-mode", Enum.GetName(typeof(UpdateMode), UpdateMode.Version), QuoteType.None);
            }

            // The retry count is passed unchanged from the numeric property whenever it differs
            // from 1.
            if (NumberOfRetriesOnFailure != 1)
            {
                args.AddWithValue("--retries-on-failure", NumberOfRetriesOnFailure.ToString(), QuoteType.None);
            }

            if (AllowUntrusted)
            {
                args.Add("--allow-untrusted", QuoteType.None);
            }

            // Common arguments from the base class follow the update options, and --verbose is
            // appended last when set.
            AddCommonArguments(args, context);

            if (Verbose)
            {
                args.Add("--verbose", QuoteType.None);
            }

            return args;
        }
    }
}

/*
 * Builds the argument list for a `storage container create` command and reads back the JSON that
 * the command prints. GetCommandLine places the three command words first and the shared arguments
 * from AppendCommonArgs next. It then adds a flag for each setting only when that setting has a
 * usable value. OnInterpretResult parses the output of the command named "main" only after the
 * base class has accepted the exit, and logs its created value inside a Results group.
 * HandleProcessOutput suppresses that command's ordinary output at Normal log level.
 */
using Continua.API.PlugIns;
using System;
using System.Runtime.Serialization;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Shared.Extensions;
using Newtonsoft.Json;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.Blob
{
    [DataContract]
    [PlugIn("Deployment", "Create Azure Storage Container",
        IsPremium = true,
        DefaultInstanceName = "Create Azure Storage Container [${ContainerName}]", 
        HelpUrlKey = "AzureCreateStorageContainerActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Storage Account", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureCreateStorageContainerAction : AzureStorageBaseAction
    {
        /// <summary>
        /// The regex accepts one or more lowercase letters, digits or hyphens and nothing else. For
        /// example, "build-logs-2" passes, while "Build Logs" fails on both the capital letters and
        /// the space.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Container Name", Order = 10, Expandable = true,
            IsRequired = true, Validation = PluginValidationType.None,
            CustomValidationRegex = @"^[a-z\d\-]+$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces.",
            Type = PlugInPropertyType.Text,
            Description = "A name for the new storage container. [--name]")]
        public string ContainerName { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Fail if container already exists. [--fail-on-exist]", Order = 11, Type = PlugInPropertyType.Boolean)]
        public bool FailOnExist { get; set; }

        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "MetaData", Order = 12,
            Group = "Settings",
            Expandable = true,
            Type = PlugInPropertyType.Memo,
            Description = "One key=value pair per line. [--metadata]")]
        public string[] MetaData { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Public Access", Order = 13, Type = PlugInPropertyType.Selection, Default = "off",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Specifies whether data in the container may be accessed publicly. By default, container data is private to the account owner (\"off\"). Use \"blob\" to allow public read access for blobs. Use \"container\" to allow public read and list access to the entire container. [--public-access]")]
        public AzureStorageContainerPublicAccessType PublicAccess { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Command Timeout (in seconds)", Order = 14, Group = "Settings", UseSmallInputBox=true,
            Default = "0",
            Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric,
            Description = "The time in seconds to wait for the storage container to be created. Leave zero to wait until complete. [--timeout]")]
        public int Timeout { get; set; }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The command words go in before AppendCommonArgs, so the shared arguments and every
            // flag below follow the full command.
            var args = new ProcessArguments();
            args.Add("storage", QuoteType.DoNotQuote);
            args.Add("container", QuoteType.DoNotQuote);
            args.Add("create", QuoteType.DoNotQuote);
            AppendCommonArgs(args, context);

            // The name is expanded first and then trimmed. An empty expansion leaves out --name
            // entirely, so no empty flag is sent.
            var containerName = context.ExpandSafeString(ContainerName, "Container Name");
            if (!string.IsNullOrWhiteSpace(containerName))
                args.AddWithValue("--name", containerName.Trim());

            if (FailOnExist)
                args.Add("--fail-on-exist", QuoteType.DoNotQuote);

            // Each non-blank metadata line is trimmed and joined to the others with single spaces.
            // A line that contains a space is wrapped in double quotes. For example, the lines
            // "env=prod", "" and " owner=build team " become `env=prod "owner=build team"`. That
            // string is passed unquoted, so each pair stays a separate argument.
            var metadataOriginals = context.ExpandSafeStrings(MetaData, "MetaData");
            var metadata = string.Empty;
            foreach (var metadataOriginal in metadataOriginals)
            {
                if (!string.IsNullOrWhiteSpace(metadataOriginal))
                {
                    var metadatum = metadataOriginal.Trim();
                    if (metadatum.Contains(" "))
                        metadatum = $"\"{metadatum}\"";

                    metadata += $"{metadatum} ";
                }
            }
            if (!string.IsNullOrWhiteSpace(metadata))
                args.AddWithValue("--metadata", metadata.Trim(), QuoteType.DoNotQuote);

            // The default off value adds nothing. Any other member passes its enum name exactly as
            // spelled, so the member names are the values the command receives.
            if (PublicAccess != AzureStorageContainerPublicAccessType.off)
                args.AddWithValue("--public-access", Enum.GetName(typeof(AzureStorageContainerPublicAccessType), PublicAccess), QuoteType.DoNotQuote);

            // Zero is the setting's default, and only a value above zero is sent. For example, 30
            // gives `--timeout 30`.
            if (Timeout > 0)
                args.AddWithValue("--timeout", Timeout.ToString(), QuoteType.DoNotQuote);
            return args;
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode,
            string consoleOutput)
        {
            var result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            // A failed base result is returned unchanged. Output of any command not named "main"
            // is not parsed here.
            if (!result || commandName != "main")
                return result;

            try
            {
                var jsonObject = consoleOutput.ExtractFirstJsonObject();
                // A successful exit whose output has no JSON object is still reported as a
                // failure.
                if (jsonObject == null)
                    return false;

                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

                // Logs the JSON property "created" under the label Created, between the Begin and
                // End messages of the Results group.
                ExtractAndOutputJsonValue(context, jsonObject, "Created", "created");

                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
            }
            catch (JsonReaderException ex)
            {
                // Malformed JSON is logged as an error, and the step fails instead of the
                // exception propagating.
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"An exception occurred while parsing json in result: {ex.Message}", true));
                return false;
            }

            return true;
        }

        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput,
            bool isErrorStream = false, bool isWarning = false)
        {
            // blank if not error stream but at normal verbosity, we don't want the verbose output
            if (!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "main")
            {
                return null;
            }

            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }
    }
}

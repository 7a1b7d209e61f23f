/*
 * Builds the command line for a timestamp run of the external signing tool from this action's
 * saved settings, and checks those settings both when the action is configured and when it runs.
 * Validate works on the raw property values and throws at the first problem it meets.
 * GetCommandLine first expands and anchors each value through the stepping context, logs every
 * problem it finds, and throws a single ValidationException once all checks are done. Only after
 * every check passes are arguments appended: the timestamp verb, the matched files, the list file,
 * the server and digest options, non-default settings, the base class's common arguments and
 * finally the verbose flag.
 */
using System;
using System.Linq;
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
    /// Plug-in action in the Signing category. The DataMember orders fix the serialized layout, and
    /// the PlugInProperty Order and Group values place each field in the editor under the group
    /// order declared below.
    /// </summary>
    [DataContract]
    [PlugIn("Signing", "Signotaur Timestamp", DefaultInstanceName = "Signotaur Timestamp [${FilePatterns}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions." + nameof(ActionResources), HelpUrlKey = nameof(ActionResources.SignotaurTimeStampActionHelp))]
    [PlugInGroupOrder("Servers", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class SignotaurTimestampAction : SignotaurBaseAction
    {
        public SignotaurTimestampAction()
        {
        }

        /// <summary>
        /// One pattern or path per line, expanded at run time and handed to AddFiles together with
        /// the anchored Working Folder. Either this or ListFile must be non-blank, a rule that both
        /// Validate and GetCommandLine enforce.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "Files", Order = 2, Type = PlugInPropertyType.Memo,
            Description = @"The files to be timestamped. The files/patterns are relative to the Working Folder entered above. Specify one pattern/file path per line.",
            PlaceHolderText = @"**.exe", Expandable = true, Patternable = true, MaxLength = 10 * 1024)]
        public string[] FilePatterns { get; set; }

        /// <summary>
        /// Optional. When set, it is expanded, anchored to the workspace and must exist on disk at
        /// run time. It is then passed whole to the tool with --file-list rather than being turned
        /// into file arguments here.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Files", "List File", Order = 3,
            Description = $"The path to a text file containing a list of file paths to timestamp. [--file-list]",
            HoverInformation = "This is helpful for timestamping multiple files at once without specifying each one in the command line. Each line in the file should contain one file path, and you can use wildcards (e.g., *, ?, **) to match multiple files. See <a href=\"https://docs.example/sn/1.0/client/client.html\" target=\"_blank\" >documentation</a> for details of the wildcards accepted by the tool.",
            PlaceHolderText = @"$Source.MyRepository$\signing\filesToTimestamp.txt", Expandable = true)]
        public string ListFile { get; set; }

        /// <summary>
        /// Required. After expansion it must parse as an absolute URI, so a bare host name without
        /// a scheme is reported as invalid.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Servers", "Timestamp Server URL", Group = "Servers", IsRequired = true, Order = 40,
            Description = "The URL of the RFC 3161 timestamp server. [--timestamp-server]", Expandable = true)]
        public string TimestampServerURL { get; set; }

        /// <summary>
        /// None is excluded from the selection list and rejected by both validation paths. Any
        /// other member is passed to --timestamp-digest by its enum member name.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Servers", "Timestamp Digest Algorithm", Type = PlugInPropertyType.Selection, Group = "Servers",
            Order = 41, IsRequired = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            ValueOptionsGetterExcludeDisplayNames = "None", Default = "SHA256", UseSmallInputBox = true,
            Description = $"The digest algorithm used by the RFC 3161 timestamp server. This option is required if the Timestamp Server URL is provided. [--timestamp-digest]")]
        public SignotaurDigestAlgorithm TimestampDigestAlgorithm { get; set; }

        /// <summary>
        /// Each line becomes its own --fallback-timestamp-server argument, in the order entered.
        /// Every entry must parse as an absolute URI, so a blank entry, if present, also fails
        /// validation.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty("Servers", "Fallback Timestamp Server URL(s)", Type = PlugInPropertyType.Memo,
            Group = "Servers", Order = 42, Expandable = true, MaxLength = 10 * 1024,
            Description =
                "One or more URLs for RFC 3161-compliant timestamp servers to use as fallbacks if the primary timestamp server fails. Specify one server url per line. [--fallback-timestamp-server]",
            HoverInformation =
                "The servers are tried sequentially, stopping at the first successful response.")]
        public string[] FallbackTimestampServerURLs { get; set; }

        /// <summary>
        /// Only true adds --continue-on-fail. False, the default, adds nothing.
        /// </summary>
        [DataMember(Order = 53)]
        [PlugInProperty("Settings", "Continue on failure", Group = "Settings", Order = 53,
            Type = PlugInPropertyType.Boolean,
            Description = "Continue timestamping subsequent files even if an error occurs while timestamping a file. [--continue-on-fail]",
            HoverInformation =
                "This option is useful for batch timestamping scenarios where you want to attempt to timestamp all files regardless of individual failure.",
            Default = "False")]
        public bool ContinueOnFail { get; set; }

        /// <summary>
        /// Written only when it differs from the declared default of 4. For example, 8 yields
        /// --max-degree-of-parallelism 8, while 4 adds nothing.
        /// </summary>
        [DataMember(Order = 54)]
        [PlugInProperty("Settings", "Max Degree Of Parallelism", Group = "Settings", Order = 54, UseSmallInputBox = true,
            Type = PlugInPropertyType.Numeric,
            Description = "The maximum number of concurrent file timestamping operations. [--max-degree-of-parallelism]",
            HoverInformation =
                "This setting allows you to control the degree of parallelism to optimize performance. The default value is 4, but you can adjust this based on the capabilities of your machine.",
            Default = "4")]
        public int MaxDegreeOfParallelism { get; set; }

        /// <summary>
        /// Only true adds --verbose, and it is appended after the common arguments.
        /// </summary>
        [DataMember(Order = 55)]
        [PlugInProperty("Options", "Verbose logging", Group = "Options", Order = 55,
            Type = PlugInPropertyType.Boolean,
            Description = "Log detailed output of the timestamping process. [--verbose]", Default = "False")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Collects every problem before failing. Each check logs its own error through
        /// SendLogMessage and sets validationNoticed, so a user sees all missing or invalid fields
        /// in one run, and only then is a single ValidationException thrown. Locals start as null
        /// or empty so the checks below still run if expansion throws part way.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var validationNoticed = false;
            var args = new ProcessArguments(" ");
            string timestampServerURL = null;
            string[] filePatterns = [];
            string listFile = null;
            string workingFolder = null;
            string[] fallbackTimestampServerUrls = [];

            // Expansion runs in this order. If one call throws, the values after it keep their
            // initial null or empty values, so the later checks report them too. For example, a
            // bad Working Folder expression leaves timestampServerURL null, which adds the URL
            // errors below.
            try
            {
                workingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
                // The expanded folder is anchored to the workspace before any use, and this
                // anchored path is what AddFiles later receives.
                workingFolder = context.AnchorPathToWorkspace(workingFolder);
                filePatterns = context.ExpandSafeStrings(FilePatterns, "Files");
                // A blank List File becomes string.Empty without expansion, so later checks treat
                // it as unset. Otherwise the expanded path is anchored to the workspace like the
                // Working Folder.
                listFile = string.IsNullOrWhiteSpace(ListFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ListFile, "List File"));
                timestampServerURL = context.ExpandSafeString(TimestampServerURL, "Timestamp Server URL");
                fallbackTimestampServerUrls =
                    context.ExpandSafeStrings(FallbackTimestampServerURLs, "Fallback Timestamp Server URLs");
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                validationNoticed = true;
            }

            // validate settings
            if (string.IsNullOrWhiteSpace(workingFolder))
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Working Folder is required", true), false);
                validationNoticed = true;
            }

            // Files count as missing when the expanded array is null, empty or holds only
            // whitespace entries. That is an error only if there is also no list file, so patterns
            // of "" and " " together with a set List File pass this check.
            if ((filePatterns == null || filePatterns.Length == 0 ||
                 filePatterns.All(string.IsNullOrWhiteSpace)) && string.IsNullOrWhiteSpace(listFile))
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Files or List File is required", true),
                    false);
                validationNoticed = true;
            }

            // File here is the AlphaFS class. The existence test runs only for a non-blank list
            // file.
            if (!string.IsNullOrWhiteSpace(listFile) && !File.Exists(listFile))
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "List File does not exist", true),
                    false);
                validationNoticed = true;
            }

            if (string.IsNullOrWhiteSpace(timestampServerURL))
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Timestamp Server URL is required", true), false);
                validationNoticed = true;
            }

            // check if the timestamp server URL is a valid URL
            if (!Uri.TryCreate(timestampServerURL, UriKind.Absolute, out var timestampUri) || timestampUri == null)
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Timestamp Server URL is invalid",
                        true),
                    false);
                validationNoticed = true;
            }

            // The enum value is not expandable, so it is read directly instead of through the
            // context.
            var digestAlgorithm = TimestampDigestAlgorithm;
            if (digestAlgorithm == SignotaurDigestAlgorithm.None)
            {
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "Timestamp Digest Algorithm is required",
                        true),
                    false);
                validationNoticed = true;
            }

            // check if each of the fallback timestamp server URLs is a valid URL
            if (fallbackTimestampServerUrls != null && fallbackTimestampServerUrls.Length > 0)
            {
                // Each bad entry logs its own error, so three invalid fallback URLs give three
                // messages.
                foreach (var fallbackUrl in fallbackTimestampServerUrls)
                {
                    if (!Uri.TryCreate(fallbackUrl, UriKind.Absolute, out var fallbackUri) || fallbackUri == null)
                    {
                        context.SendLogMessage(
                            new Message(MessageStatusType.Error, "Fallback Timestamp Server URL is invalid",
                                true),
                            false);
                        validationNoticed = true;
                    }
                }
            }

            // All checks above have run by now. Throwing here stops the step before any argument
            // is built.
            if (validationNoticed)
            {
                throw new ValidationException("One or more required fields are missing or invalid");
            }

            // The verb is added before anything else so it is the first token, ahead of every
            // option and file.
            args.Add("timestamp", QuoteType.None);
            var filesFound = 0;
            if (filePatterns != null)
            {
                // filesFound is the count AddFiles returns for the expanded patterns against the
                // anchored working folder.
                filesFound = AddFiles(args, filePatterns, workingFolder);
            }

            // Patterns that were given but matched nothing are fatal only without a list file.
            // With a list file, the run continues on the strength of --file-list alone.
            if (filesFound == 0 && string.IsNullOrWhiteSpace(listFile))
            {
                throw new ValidationException(
                    "No matching Files were found and List File has not been specified");
            }

            if (!string.IsNullOrWhiteSpace(listFile))
            {
                // The path is trimmed and added with QuoteType.All, unlike the flag options below,
                // which use QuoteType.None.
                args.AddWithValue("--file-list", listFile.Trim(), QuoteType.All);
            }
            
            if (!string.IsNullOrWhiteSpace(timestampServerURL))
            {
                // Trimmed so surrounding whitespace left by expansion does not reach the tool.
                args.AddWithValue("--timestamp-server", timestampServerURL.Trim(), QuoteType.All);
            }

            // add the optional fallback timestamp server URLs if they are provided
            if (fallbackTimestampServerUrls != null && fallbackTimestampServerUrls.Length > 0)
            {
                foreach (var fallbackUrl in fallbackTimestampServerUrls)
                {
                    // Each fallback entry is trimmed and gets its own option, keeping the entered
                    // order for the tool's sequential tries.
                    args.AddWithValue("--fallback-timestamp-server", fallbackUrl.Trim(), QuoteType.All);
                }
            }

            // Validation has already rejected None, so this branch always runs here. Enum.GetName
            // gives the member name, so SHA256 becomes --timestamp-digest SHA256.
            if (digestAlgorithm != SignotaurDigestAlgorithm.None)
            {
                args.AddWithValue("--timestamp-digest", Enum.GetName(typeof(SignotaurDigestAlgorithm), digestAlgorithm), QuoteType.None);
            }
            
            if (MaxDegreeOfParallelism != 4)
            {
                // this is a fixed property, only add non-default values
                args.AddWithValue("--max-degree-of-parallelism", MaxDegreeOfParallelism.ToString(), QuoteType.None);
            }

            if (ContinueOnFail)
            {
                // this is a fixed property, only add non-default values
                args.Add("--continue-on-fail", QuoteType.None);
            }

            // Common arguments from the base class come after the timestamp options and before
            // --verbose, so verbose is the last token when set.
            AddCommonArguments(args, context);

            if (Verbose)
            {
                // this is a fixed property, only add non-default values
                args.Add("--verbose", QuoteType.None);
            }

            return args;
        }

        /// <summary>
        /// Configuration-time check on the unexpanded properties that throws on the first failure.
        /// Only presence is checked here: list file existence and URL format are checked in
        /// GetCommandLine after expansion. The base class checks run last, and only if these pass.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(TimestampServerURL))
            {
                throw new ValidationException("Timestamp Server URL is required");
            }

            // Uses the raw FilePatterns and ListFile, so an expression that later expands to blank
            // still passes here and is caught at run time instead.
            if ((FilePatterns == null || FilePatterns.Length == 0 ||
                 FilePatterns.All(string.IsNullOrWhiteSpace)) && string.IsNullOrWhiteSpace(ListFile))
            {
                throw new ValidationException("Files or List File is required");
            }
            
            if (!string.IsNullOrWhiteSpace(ListFile))
            {
                // validate list file if set
                ExpressionUtils.ValidateExpressionPathField(ListFile, "List File");
            }

            // Checked after the files rule, so a step missing both files and a digest reports only
            // the files error first.
            if (TimestampDigestAlgorithm == SignotaurDigestAlgorithm.None)
            {
                throw new ValidationException("Timestamp Digest Algorithm is required");
            }

            return base.Validate(context);
        }
    }
}

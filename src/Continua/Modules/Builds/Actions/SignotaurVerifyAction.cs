/*
 * Builds the command line that runs the signing tool's verify verb over a set of files, and checks
 * the settings both when the action is configured and when it runs. Validate looks at the raw
 * values and throws at the first problem. GetCommandLine expands the Working Folder, file patterns
 * and list file through the stepping context, logs every problem it finds and then throws one
 * ValidationException. After that it adds the verb, the matched files, the list file, options that
 * differ from their defaults, the base class's common arguments and finally the verbose flag.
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
    /// Plug-in action in the Signing category. Its PlugInGroupOrder values put Settings before
    /// Options and Environment in the editor.
    /// </summary>
    [DataContract]
    [PlugIn("Signing", "Signotaur Verify", DefaultInstanceName = "Signotaur Verify [${FilePatterns}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions." + nameof(ActionResources), HelpUrlKey = nameof(ActionResources.SignotaurVerifyActionHelp))]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class SignotaurVerifyAction : SignotaurBaseAction
    {
        public SignotaurVerifyAction()
        {
        }

        /// <summary>
        /// One pattern or path per line, expanded at run time and handed to AddFiles together with
        /// the anchored Working Folder. Either this or ListFile must be non-blank.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "Files", Order = 2, Type = PlugInPropertyType.Memo,
            Description = @"The files to be verified. The files/patterns are relative to the Working Folder entered above. Specify one pattern/file path per line.",
            PlaceHolderText = @"**.exe", Expandable = true, Patternable = true, MaxLength = 10 * 1024)]
        public string[] FilePatterns { get; set; }

        /// <summary>
        /// Optional. When set, it is expanded, anchored to the workspace and must exist on disk at
        /// run time, then passed whole to the tool with --file-list.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Files", "List File", Order = 3,
            Description = $"The path to a text file containing a list of file paths to verify. [--file-list]",
            HoverInformation =
                "This is helpful for verifying multiple files at once without specifying each one in the command line. Each line in the file should contain one file path, and you can use wildcards (e.g., *, ?, **) to match multiple files. See <a href=\"https://docs.example/sn/1.0/client/client.html\" target=\"_blank\" >documentation</a> for details of the wildcards accepted by the tool.",
            PlaceHolderText = @"$Source.MyRepository$\signing\filesToVerify.txt", Expandable = true)]
        public string ListFile { get; set; }

        /// <summary>
        /// Online is the default and is never written. Any other selection adds --revocation-mode
        /// followed by the enum member name from Enum.GetName.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Settings", "Revocation Check Mode", Group = "Settings", Order = 40,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Online", UseSmallInputBox = true,
            Description =
                "Specify how certificate revocation is checked when verifying signatures. [--revocation-mode]",
            HoverInformation =
                "Determines how certificate revocation is checked when verifying the certificate chain:<br/>\r\n" +
                "<ul>\r\n" +
                "  <li><b>Online</b> – Perform live checks against CRL and OCSP servers (default).</li>\r\n" +
                "  <li><b>Offline</b> – Use only cached CRL/OCSP data.</li>\r\n" +
                "  <li><b>NoCheck</b> – Skip revocation checking entirely.</li>\r\n" +
                "</ul>")]
        public RevocationCheckMode RevocationMode { get; set; }

        /// <summary>
        /// Only true adds --strict-lifetime. False, the default, adds nothing.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Settings", "Strict lifetime", Group = "Settings", Order = 41,
            Type = PlugInPropertyType.Boolean,
            Description =
                "Strictly enforce that a timestamped signature is valid only within the signing certificate’s validity period. [--strict-lifetime]",
            HoverInformation =
                "Enable to require that the signature is valid only for the lifetime of the signing certificate, even if a timestamp is present.",
            Default = "False")]
        public bool EnforceSignatureLifetime { get; set; }
        
        /// <summary>
        /// Only true adds --ignore-untrusted-root.
        /// </summary>
        [DataMember(Order = 52)]
        [PlugInProperty("Settings", "Ignore untrusted root", Group = "Settings", Order = 52,
            Type = PlugInPropertyType.Boolean,
            Description =
                "Ignore untrusted root errors when verifying a file signed with a self-signed or unknown root certificate. [--ignore-untrusted-root]",
            HoverInformation =
                "Use this option with caution as it bypasses trust validation for the root certificate.",
            Default = "False")]
        public bool IgnoreUntrustedRoot { get; set; }

        /// <summary>
        /// Only true adds --continue-on-fail.
        /// </summary>
        [DataMember(Order = 53)]
        [PlugInProperty("Settings", "Continue on failure", Group = "Settings", Order = 53,
            Type = PlugInPropertyType.Boolean,
            Description = "Continue verifying subsequent files even if an error occurs while verifying a file. [--continue-on-fail]",
            HoverInformation =
                "This option is useful for batch verifying scenarios where you want to attempt to verify all files regardless of individual failure.",
            Default = "False")]
        public bool ContinueOnFail { get; set; }

        /// <summary>
        /// Written only when it differs from the declared default of 4. For example, 2 yields
        /// --max-degree-of-parallelism 2.
        /// </summary>
        [DataMember(Order = 54)]
        [PlugInProperty("Settings", "Max Degree Of Parallelism", Group = "Settings", Order = 54, UseSmallInputBox = true,
            Type = PlugInPropertyType.Numeric,
            Description = "The maximum number of concurrent file verifying operations. [--max-degree-of-parallelism]",
            HoverInformation =
                "This setting allows you to control the degree of parallelism to optimize performance. The default value is 4, but you can adjust this based on the capabilities of your machine.",
            Default = "4")]
        public int MaxDegreeOfParallelism { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty("Options", "Verbose logging", Group = "Options", Order = 55,
            Type = PlugInPropertyType.Boolean,
            Description = "Log detailed output of the verifying process. [--verbose]", Default = "False")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Each check logs its own error and sets validationNoticed, so all problems are reported
        /// together, and a single ValidationException follows once every check has run. Locals
        /// start as null or empty so the checks still run if expansion throws part way.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var validationNoticed = false;
            var args = new ProcessArguments(" ");
            string[] filePatterns = [];
            string listFile = null;
            string workingFolder = null;

            // Expansion runs in this order. If one call throws, the later values keep their
            // initial values, so an expression error in Working Folder also produces the Working
            // Folder and Files messages below.
            try
            {
                workingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
                workingFolder = context.AnchorPathToWorkspace(workingFolder);
                filePatterns = context.ExpandSafeStrings(FilePatterns, "Files");
                // A blank List File becomes string.Empty without expansion, so later checks treat
                // it as unset. Otherwise the expanded path is anchored to the workspace.
                listFile = string.IsNullOrWhiteSpace(ListFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ListFile, "List File"));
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
            // whitespace entries. That is an error only if there is also no list file.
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

            // Throwing here stops the step before any argument is built.
            if (validationNoticed)
            {
                throw new ValidationException("One or more required fields are missing or invalid");
            }

            // The verb is added before anything else so it is the first token of the command line.
            args.Add("verify", QuoteType.None);
            var filesFound = 0;
            if (filePatterns != null)
            {
                // filesFound is the count AddFiles returns for the expanded patterns against the
                // anchored working folder.
                filesFound = AddFiles(args, filePatterns, workingFolder);
            }

            // Patterns that matched nothing are fatal only without a list file. With a list file,
            // the run continues on --file-list alone.
            if (filesFound == 0 && string.IsNullOrWhiteSpace(listFile))
            {
                throw new ValidationException(
                    "No matching Files were found and List File has not been specified");
            }
            
            if (!string.IsNullOrWhiteSpace(listFile))
            {
                // The list file path is trimmed and added with QuoteType.All, unlike the flag
                // options below.
                args.AddWithValue("--file-list", listFile.Trim(), QuoteType.All);
            }

            if (RevocationMode != RevocationCheckMode.Online)
            {
                // this is not a default value, so we can safely ignore it when it is not specified
                args.AddWithValue("--revocation-mode", Enum.GetName(typeof(RevocationCheckMode), RevocationMode), QuoteType.None);
            }

            if (EnforceSignatureLifetime)
            {
                // this is a fixed property, only add non-default values
                args.Add("--strict-lifetime", QuoteType.None);
            }
            
            if(MaxDegreeOfParallelism != 4)
            {
                // this is a fixed property, only add non-default values
                args.AddWithValue("--max-degree-of-parallelism", MaxDegreeOfParallelism.ToString(), QuoteType.None);
            }

            if (IgnoreUntrustedRoot)
            {
                // this is a fixed property, only add non-default values
                args.Add("--ignore-untrusted-root", QuoteType.None);
            }
            
            if(ContinueOnFail)
            {
                // this is a fixed property, only add non-default values
                args.Add("--continue-on-fail", QuoteType.None);
            }

            // Common arguments from the base class come after the verify options and before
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
        /// No Working Folder check or list file existence test is made here; those happen in
        /// GetCommandLine after expansion. The base class checks run last, and only if these pass.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Uses the raw FilePatterns and ListFile, so an expression that later expands to blank
            // still passes here and is caught at run time.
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

            return base.Validate(context);
        }
    }
}

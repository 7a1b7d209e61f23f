/*
 * Builds the arguments for uploading either one file or a whole folder to an Azure file share,
 * chosen by UploadBatch. Initialise clears two cached paths. OnBeforeExecute then expands the
 * chosen source setting, anchors it to the workspace, checks that it exists on disk and stores the
 * result. It stops the step with a logged error if the value is blank or missing. GetCommandLine
 * reads those stored paths for --source and picks `upload` or `upload-batch`. It adds
 * mode-specific destination flags, then header, connection, metadata, validation and timeout flags
 * when set. Validate checks the path-like settings at design time before deferring to the base
 * class.
 */
using Continua.API.PlugIns;
using System.Runtime.Serialization;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;
using Alphaleonis.Win32.Filesystem;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File
{
    [DataContract]
    [PlugIn("Deployment", "Upload Azure File",
        IsPremium = true,
        DefaultInstanceName = "Upload Azure File [${ToUpload}${PatternValue}]",
        HelpUrlKey = "AzureUploadFileActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInCategoryDescription("Headers", "Headers to add to the response when the blob(s) are accessed via URL")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Storage Account", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Headers", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    public class AzureUploadFileAction : AzureStorageBaseAction
    {
        /// <summary>
        /// These hold the expanded, workspace-anchored and trimmed source paths between
        /// OnBeforeExecute and GetCommandLine. Null means the matching setting has not been
        /// expanded since Initialise.
        /// </summary>
        private string _sourceFilePath;
        private string _sourceFolderPath;

        /// <summary>
        /// This hidden field feeds the ${ToUpload} part of the default instance name. Under its
        /// ConditionalValueRule it takes the Source Folder value in batch mode and the Source File
        /// value otherwise.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "ToUpload", Order = 10, Type = PlugInPropertyType.Hidden,
            Description = "Hidden control to store action identifier.")]
        [ConditionalValueRule("UploadBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "SourceFolder", FieldIfFalse = "SourceFile")]
        public string ToUpload { get; set; }

        /// <summary>
        /// Hidden counterpart for ${PatternValue} in the instance name. It takes the Pattern value
        /// in batch mode and an empty string otherwise.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "PatternValue", Order = 11, Type = PlugInPropertyType.Hidden,
            Description = "Hidden control to store action identifier.")]
        [ConditionalValueRule("UploadBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "Pattern", ValueIfFalse = "")]
        public string PatternValue { get; set; }

        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Batch upload all files in folder matching pattern", Order = 12,
            IsRequired = true,
            Type = PlugInPropertyType.Boolean)]
        public bool UploadBatch { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Source File", Order = 13, Expandable = true,
            IsRequired = true,
            UseFileSpecs = true, FileSpecs = ".*", Validation = PluginValidationType.Path,
            Type = PlugInPropertyType.Text,
            Description = "Path to the source file to upload. [--source]")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public string SourceFile { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Source Folder", Order = 14, Expandable = true,
            IsRequired = true, Validation = PluginValidationType.Path,
            Type = PlugInPropertyType.Text,
            Description = "Path to the source folder to batch upload to Azure. [--source]")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string SourceFolder { get; set; }

        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "Pattern", Order = 15, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "A globbing pattern used to select files in the source folder and its subfolders. Leave blank to match all files. [--pattern]",
            HoverInformation = "The supported pattern characters are: " +
                "<dl class=\"dl-horizontal\"><dt>*</dt><dd>Matches zero or more of any character.</dd>" +
                "<dt>?</dt><dd>Matches exactly one of any character.</dd>" +
                "<dt>[seq]</dt><dd>Matches one character of any of the characters within the square brackets.</dd>" +
                "<dt>[!seq]</dt><dd>Matches one character which is not one of the characters within the square brackets.</dd></dl>" +
                "Note that matching is case-insensitive.")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string Pattern { get; set; }
        
        /// <summary>
        /// The regex needs at least three characters, with a letter or digit at each end and
        /// letters, digits or hyphens between. For example, "a-1" and "share01" pass, while "ab" is
        /// too short and "-share" starts with a hyphen.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "File Share Name", Order = 16, Expandable = true,
            IsRequired = true, Validation = PluginValidationType.None,
            CustomValidationRegex = "^[a-z\\d][a-z\\d\\-]+[a-z\\d]$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.",
            Type = PlugInPropertyType.Text,
            Description = "The destination file share which the file(s) will be uploaded to. [--container-name | --destination]")]
        public string FileShareName { get; set; }

        [DataMember(Order = 17)]
        [PlugInProperty("Settings", "Destination Path", Order = 17, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The destination folder within the file share to upload the files to. [--destination-path]")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string DestinationPath { get; set; }

        [DataMember(Order = 18)]
        [PlugInProperty("Settings", "Path", Order = 18, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The destination path within the file share to upload the files to. " +
                "If the file name is omitted, the source file name will be used. [--path]")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public string Path { get; set; }

        [DataMember(Order = 19)]
        [PlugInProperty("Settings", "Content Cache Control", Order = 19, Group = "Headers", Expandable = true,
            PlaceHolderText = "max-age=300, must-revalidate",
            Type = PlugInPropertyType.Text,
            Description = "A string defining the content caching policy. [--content-cache-control]")]
        public string ContentCacheControlString { get; set; }
        
        [DataMember(Order = 20)]
        [PlugInProperty("Settings", "Content Disposition", Order = 20, Group = "Headers", Expandable = true,
            PlaceHolderText = "attachment; filename=\"filename.jpg\"",
            Type = PlugInPropertyType.Text,
            Description = "A header indicating how the content is expected to be displayed. [--content-disposition]")]
        public string ContentDisposition { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Content Encoding", Order = 21, Group = "Headers", Expandable = true,
            PlaceHolderText = "gzip, identity",
            Type = PlugInPropertyType.Text,
            Description = "Defines the encoding used to compress the content. [--content-encoding]")]
        public string ContentEncoding { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Settings", "Content Language", Order = 22, Group = "Headers",
            PlaceHolderText = "en-AU, en-US", Expandable = true, 
            Type = PlugInPropertyType.Text,
            Description = "Describes the intended language(s) of the content. [--content-language]")]
        public string ContentLanguage { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Settings", "Content MD5 Hash", Order = 23, Group = "Headers", Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "An MD5 hash which can be used to verify the content. [--content-md5]")]
        public string ContentMD5 { get; set; }

        [DataMember(Order = 24)]
        [PlugInProperty("Settings", "Content MIME Type", Order = 24, Group = "Headers", Expandable = true,
            PlaceHolderText = "text/html; charset=utf-8",
            Type = PlugInPropertyType.Text,
            Description = "The content MIME type header describing the type of content. [--content-type]")]
        public string ContentType { get; set; }
        
        /// <summary>
        /// GetCommandLine sends this only when it is above 1. The default of 1 and a value of 0
        /// both leave the flag out.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty("Settings", "Maximum Connections", Default = "1", Order = 25, Group = "Settings", Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric, UseSmallInputBox = true,
            Description = "Maximum number of parallel connections. Default is 1. [--max-connections]")]
        public int MaxConnections { get; set; }


        [DataMember(Order = 26)]
        [PlugInProperty("Settings", "MetaData", Order = 26,
            Expandable = true,
            Group = "Settings",
            Type = PlugInPropertyType.Memo,
            Description = "One key=value pair per line. [--metadata")]
        public string[] MetaData { get; set; }

        /// <summary>
        /// Shown only for single-file uploads. GetCommandLine also ignores it in batch mode, so a
        /// stored value has no effect there.
        /// </summary>
        [DataMember(Order = 27)]
        [PlugInProperty("Settings", "Command Timeout (in seconds)", Order = 27, Default = "0", Group = "Settings", UseSmallInputBox=true,
            Validation = PluginValidationType.PositiveIntegerOr0,
            Type = PlugInPropertyType.Numeric,
            Description = "The time in seconds to wait for file to be uploaded. Leave zero to wait until complete. [--timeout]")]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public int Timeout { get; set; }

        [DataMember(Order = 28)]
        [PlugInProperty("Settings", "Validate content", Order = 28, Group = "Settings",
            Type = PlugInPropertyType.Boolean,
            Description = "Specifies that an MD5 hash shall be calculated for each chunk of the file and verified by the service when the chunk has arrived. [--validate-content]")]
        
        public bool ValidateContent { get; set; }

        /// <summary>
        /// Resetting both caches makes the next OnBeforeExecute expand the source setting again
        /// instead of reusing a previous path.
        /// </summary>
        public override void Initialise()
        {
            _sourceFilePath = null;
            _sourceFolderPath = null;
        }

        /// <summary>
        /// Only the source that matches UploadBatch is resolved and checked. Any failure sends an
        /// error message and returns false without calling the base class. Only success continues
        /// to base.OnBeforeExecute.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            if (UploadBatch)
            {
                // Expansion happens only while the cache is null. Once a path has been stored, a
                // later call starts from that stored value.
                if (_sourceFolderPath == null)
                    _sourceFolderPath = context.ExpandSafeString(SourceFolder, "Source Folder");

                if (string.IsNullOrWhiteSpace(_sourceFolderPath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to upload. No value was specified for the Source Folder.", true));
                    return false;
                }
                // A relative expanded path is anchored to the workspace before the existence
                // check. The error message shows the anchored path, so the user sees the location
                // that was actually tested.
                string sourceFolderPath = context.AnchorPathToWorkspace(_sourceFolderPath);
                if (!Directory.Exists(sourceFolderPath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"The Source Folder to upload. '{sourceFolderPath}' was not found", true));
                    return false;

                }
                // The trimmed, anchored folder replaces the raw expansion. GetCommandLine passes
                // this value as --source without trimming it again.
                _sourceFolderPath = sourceFolderPath.Trim();
            }
            else
            {
                // Same caching rule as the folder branch, applied to the single source file.
                if (_sourceFilePath == null)
                    _sourceFilePath = context.ExpandSafeString(SourceFile, "Source File");

                if (string.IsNullOrWhiteSpace(_sourceFilePath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to upload. No value was specified for the Source File.", true));
                    return false;
                }
                string sourceFilePath = context.AnchorPathToWorkspace(_sourceFilePath);
                if (!Alphaleonis.Win32.Filesystem.File.Exists(sourceFilePath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"The Source File to upload. '{sourceFilePath}' was not found", true));
                    return false;
                }
                // As in the folder branch, the existence check runs on the untrimmed anchored
                // path, and only the stored value is trimmed.
                _sourceFilePath = sourceFilePath.Trim();
            }
            // The base check runs only after the source path has been resolved and confirmed to
            // exist.
            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// The command word depends on UploadBatch, and the destination flags differ by mode. A
        /// batch upload uses --destination, --destination-path and --pattern. A single upload uses
        /// --share-name and --path. Both modes take --source from the cache filled by
        /// OnBeforeExecute, then share the header, connection, metadata and validation flags.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();
            args.Add("storage", QuoteType.DoNotQuote);
            args.Add("file", QuoteType.DoNotQuote);
            args.Add(UploadBatch ? "upload-batch" : "upload", QuoteType.DoNotQuote);
            AppendCommonArgs(args, context);

            if (UploadBatch)
            {
                // In batch mode the File Share Name setting is sent as --destination rather than
                // --share-name.
                var destination = context.ExpandSafeString(FileShareName, "File Share");
                if (!string.IsNullOrWhiteSpace(destination))
                    args.AddWithValue("--destination", destination.Trim());

                // The cached folder is already trimmed and anchored. If the cache is blank,
                // --source is left out instead of being sent empty.
                if (!string.IsNullOrWhiteSpace(_sourceFolderPath))
                    args.AddWithValue("--source", _sourceFolderPath);

                var destinationPath = context.ExpandSafeString(DestinationPath, "Destination Path");
                if (!string.IsNullOrWhiteSpace(destinationPath))
                    args.AddWithValue("--destination-path", destinationPath.Trim());

                // The pattern is passed through after trimming. A blank pattern leaves out
                // --pattern, which the setting's description treats as matching all files.
                var pattern = context.ExpandSafeString(Pattern, "Pattern");
                if (!string.IsNullOrWhiteSpace(pattern))
                    args.AddWithValue("--pattern", pattern.Trim());
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_sourceFilePath))
                    args.AddWithValue("--source", _sourceFilePath);

                // The same File Share Name setting is sent here as --share-name, because the
                // single-file command names the share differently.
                var fileShare = context.ExpandSafeString(FileShareName, "File Share");
                if (!string.IsNullOrWhiteSpace(fileShare))
                    args.AddWithValue("--share-name", fileShare.Trim());

                // Path may include a file name. Per the setting's description, leaving the file
                // name out uses the source file name.
                var path = context.ExpandSafeString(Path, "Path");
                if (!string.IsNullOrWhiteSpace(path))
                    args.AddWithValue("--path", path.Trim());
            }

            // Each header setting is expanded and trimmed and sent under its own flag only when
            // non-blank. These flags use AddWithValue's default quoting, while the numeric and
            // metadata values below pass DoNotQuote.
            var cacheControlString = context.ExpandSafeString(ContentCacheControlString, "Content Cache Control String");
            if (!string.IsNullOrWhiteSpace(cacheControlString))
                args.AddWithValue("--content-cache-control", cacheControlString.Trim());

            var disposition = context.ExpandSafeString(ContentDisposition, "Content Disposition");
            if (!string.IsNullOrWhiteSpace(disposition))
                args.AddWithValue("--content-disposition", disposition.Trim());

            var encoding = context.ExpandSafeString(ContentEncoding, "Content Encoding");
            if (!string.IsNullOrWhiteSpace(encoding))
                args.AddWithValue("--content-encoding", encoding.Trim());

            var language = context.ExpandSafeString(ContentLanguage, "Content Language");
            if (!string.IsNullOrWhiteSpace(language))
                args.AddWithValue("--content-language", language.Trim());

            var md5 = context.ExpandSafeString(ContentMD5, "Content MD5 Hash");
            if (!string.IsNullOrWhiteSpace(md5))
                args.AddWithValue("--content-md5", md5.Trim());

            var type = context.ExpandSafeString(ContentType, "Content MIME Type");
            if (!string.IsNullOrWhiteSpace(type))
                args.AddWithValue("--content-type", type.Trim());

            // For example, 4 gives `--max-connections 4`, while 0 and 1 add nothing.
            if (MaxConnections > 0 && MaxConnections != 1)
                args.AddWithValue("--max-connections", MaxConnections.ToString(), QuoteType.DoNotQuote);

            // Built the same way as in the container action: each non-blank line is trimmed and
            // quoted if it contains a space, then joined with spaces. The lines "a=1" and "b=two
            // words" become `a=1 "b=two words"`, sent unquoted.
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

            // A bare switch with no value, added only when the box is ticked.
            if (ValidateContent)
                args.Add("--validate-content", QuoteType.DoNotQuote);

            // The timeout is sent only for single uploads and only when above zero, which matches
            // the setting's visibility rule.
            if (!UploadBatch && Timeout > 0)
                args.AddWithValue("--timeout", Timeout.ToString(), QuoteType.DoNotQuote);

            return args;
        }

        /// <summary>
        /// Each non-blank path setting goes to ExpressionUtils.ValidateExpressionPathField with its
        /// display name, and blank ones are skipped. Source Folder and Source File are both checked
        /// whatever UploadBatch is set to, as are Path and Destination Path.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!string.IsNullOrWhiteSpace(SourceFolder))
            {
                ExpressionUtils.ValidateExpressionPathField(SourceFolder, "Source Folder");
            }
            if (!string.IsNullOrWhiteSpace(SourceFile))
            {
                ExpressionUtils.ValidateExpressionPathField(SourceFile, "Source File");
            }

            if (!string.IsNullOrWhiteSpace(Path))
            {
                ExpressionUtils.ValidateExpressionPathField(Path, "Path");
            }
            if (!string.IsNullOrWhiteSpace(DestinationPath))
            {
                ExpressionUtils.ValidateExpressionPathField(DestinationPath, "Destination Path");
            }
            // The return value comes only from base.Validate. The path checks above do not change
            // it through their own return values.
            return base.Validate(context);
        }
    }
}

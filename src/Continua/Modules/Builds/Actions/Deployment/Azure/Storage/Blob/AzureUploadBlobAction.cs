/*
 * Uploads one file, or a folder of files matching a pattern, to Azure blob storage by building a
 * "storage blob upload" or "storage blob upload-batch" command line from the action's settings.
 * OnBeforeExecute expands the source path, anchors it to the workspace, checks that it exists and
 * caches it in a private field. GetCommandLine reads that cached path, so it expects
 * OnBeforeExecute to have run first; if it has not, the --file or --source argument is simply left
 * out. Initialise clears the cache. After the process runs, OnInterpretResult parses JSON from the
 * "main" command's output to log the results and set the ETag variable.
 */
using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.Blob
{
    [PlugIn("Deployment", "Upload Azure Blob",
        IsPremium = true,
        DefaultInstanceName = "Upload Azure Blob [${ToUpload}${PatternValue}]",
        HelpUrlKey = "AzureUploadBlobActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources"
    )]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Headers", 3)]
    [PlugInGroupOrder("Conditions", 4)]
    [PlugInGroupOrder("Variables", 5)]
    [PlugInGroupOrder("Options", 6)]
    [PlugInGroupOrder("Environment", 7)]
    [DataContract]
    [PlugInCategoryDescription("Headers", "Headers to add to the response when the blob(s) are accessed via URL")]
    public class AzureUploadBlobAction : AzureStorageBaseAction
    {
        /// <summary>
        /// Null until OnBeforeExecute expands SourceFile; after a successful check it holds the
        /// trimmed, workspace-anchored path. Initialise resets it to null.
        /// </summary>
        private string _sourceFilePath;
        /// <summary>
        /// The batch-mode counterpart of _sourceFilePath, filled from SourceFolder under the same
        /// rules.
        /// </summary>
        private string _sourceFolderPath;

        /// <summary>
        /// The rule fills this from SourceFolder when UploadBatch is "True" and from SourceFile
        /// otherwise, so the "${ToUpload}" part of DefaultInstanceName shows whichever source is
        /// active.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "ToUpload",
            Order = 10,
            Type = PlugInPropertyType.Hidden,
            Description = "Hidden control to store action identifier."
        )]
        [ConditionalValueRule("UploadBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "SourceFolder", FieldIfFalse = "SourceFile")]
        public string ToUpload { get; set; }

        /// <summary>
        /// Takes the Pattern value in batch mode and an empty string otherwise, so the instance
        /// name only shows a pattern for batch uploads.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "PatternValue",
            Order = 11,
            Type = PlugInPropertyType.Hidden,
            Description = "Hidden control to store action identifier."
        )]
        [ConditionalValueRule("UploadBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "Pattern", ValueIfFalse = "")]
        public string PatternValue { get; set; }

        /// <summary>
        /// Chooses the mode. It selects the CLI subcommand, which source field is checked and
        /// passed, and how the result JSON is read.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Batch upload all files in folder matching pattern",
            Order = 12,
            Type = PlugInPropertyType.Boolean,
            IsRequired = true
        )]
        public bool UploadBatch { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Source File",
            Order = 13,
            Description = "Path to the file to upload to Azure as blob. [--file]",
            IsRequired = true,
            Expandable = true,
            Validation = PluginValidationType.Path
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public string SourceFile { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Source Folder",
            Order = 14,
            Description = "Path to the source folder to batch upload to Azure as directory of blobs. [--source]",
            IsRequired = true,
            Expandable = true,
            Validation = PluginValidationType.Path
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string SourceFolder { get; set; }

        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "Pattern",
            Order = 15,
            Description = "A globbing pattern used to select files in the source folder and its subfolders. Leave blank to match all files. [--pattern]",
            Expandable = true,
            HoverInformation = "The supported pattern characters are: <dl class=\"dl-horizontal\"><dt>*</dt><dd>Matches zero or more of any character.</dd><dt>?</dt><dd>Matches exactly one of any character.</dd><dt>[seq]</dt><dd>Matches one character of any of the characters within the square brackets.</dd><dt>[!seq]</dt><dd>Matches one character which is not one of the characters within the square brackets.</dd></dl>Note that matching is case-insensitive."
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string Pattern { get; set; }

        /// <summary>
        /// Used only for single-file uploads. If it is blank, GetCommandLine falls back to the
        /// source file's name. Validate rejects a literal value that is not a relative URI.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "Blob Name",
            Order = 16,
            Description = "A name for the uploaded blob. Leave blank to use the name of the file. [ --name]",
            Expandable = true
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public string BlobName { get; set; }

        /// <summary>
        /// Passed as --destination in batch mode but as --container-name for a single file.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Settings", "Container Name",
            Order = 17,
            Description = "The destination blob container which the files will be uploaded to. [--container-name | --destination]",
            Expandable = true,
            IsRequired = true
        )]
        public string ContainerName { get; set; }

        /// <summary>
        /// Only emitted in batch mode, and only when it is not blank after expansion.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Settings", "Destination Path",
            Order = 18,
            Description = "A path that will be prepended to the blob names. [--destination-path]",
            Expandable = true
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "True")]
        public string DestinationPath { get; set; }

        [DataMember(Order = 19)]
        [PlugInProperty("Settings", "Content Cache Control",
            Order = 19,
            Group = "Headers",
            Description = "A string defining the content caching policy. [--content-cache-control]",
            PlaceHolderText = "max-age=300, must-revalidate",
            Expandable = true
        )]
        public string ContentCacheControlString { get; set; }

        [DataMember(Order = 20)]
        [PlugInProperty("Settings", "Content Disposition",
            Order = 20,
            Group = "Headers",
            Description = "A header indicating how the content is expected to be displayed. [--content-disposition]",
            PlaceHolderText = "attachment; filename=\"filename.jpg\"",
            Expandable = true
        )]
        public string ContentDisposition { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Content Encoding",
            Order = 21,
            Group = "Headers",
            Description = "Defines the encoding used to compress the content. [--content-encoding]",
            PlaceHolderText = "gzip, identity",
            Expandable = true
        )]
        public string ContentEncoding { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Settings", "Content Language",
            Order = 22,
            Group = "Headers",
            Description = "Describes the intended language(s) of the content. [--content-language]",
            PlaceHolderText = "en-AU, en-US",
            Expandable = true
        )]
        public string ContentLanguage { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Settings", "Content MD5 Hash",
            Order = 23,
            Group = "Headers",
            Description = "An MD5 hash which can be used to verify the content. [--content-md5]",
            Expandable = true
        )]
        public string ContentMD5 { get; set; }

        [DataMember(Order = 24)]
        [PlugInProperty("Settings", "Content MIME Type",
            Order = 24,
            Group = "Headers",
            Description = "The content MIME type header describing the type of content. [--content-type]",
            PlaceHolderText = "text/html; charset=utf-8",
            Expandable = true
        )]
        public string ContentType { get; set; }

        [DataMember(Order = 25)]
        [PlugInProperty("Settings", "Content ETag To Allow",
            Order = 25,
            Group = "Conditions",
            Description = "Only allow changes to an existing blob with a matching ETag. [--if-match]",
            PlaceHolderText = "0x8D6BBF106F886B1",
            Expandable = true
        )]
        public string ContentETagToAllow { get; set; }

        [DataMember(Order = 26)]
        [PlugInProperty("Settings", "Content ETag To Disallow",
            Order = 26,
            Group = "Conditions",
            Description = "Only allow changes to an existing blob if its ETag does not match the specified value. [--if-none-match]",
            PlaceHolderText = "0x8D6BBF106F886B2",
            Expandable = true
        )]
        public string ContentETagToDisallow { get; set; }

        /// <summary>
        /// When true, ModifiedSinceDateTime is converted to UTC and emitted; when false, the date
        /// is ignored even if it is set.
        /// </summary>
        [DataMember(Order = 27)]
        [PlugInProperty("Settings", "Only if modified since",
            Order = 27,
            Group = "Conditions",
            Description = "Only allow changes to an existing blob if it has been modified since the specified date and time. [--if-modified-since]",
            Type = PlugInPropertyType.Boolean
        )]
        public bool IfModifiedSince { get; set; }

        /// <summary>
        /// Read only when IfModifiedSince is true. GetCommandLine formats it to minute precision,
        /// so any seconds are dropped.
        /// </summary>
        [DataMember(Order = 28)]
        [PlugInProperty("Settings", "Modified Since Date Time",
            Order = 28,
            Group = "Conditions",
            Type = PlugInPropertyType.DateTime
        )]
        [VisibilityRule("IfModifiedSince", PlugInRuleOperator.EqualTo, "True")]
        public DateTime ModifiedSinceDateTime { get; set; }

        [DataMember(Order = 29)]
        [PlugInProperty("Settings", "Only if unmodified since",
            Order = 29,
            Group = "Conditions",
            Description = "Only allow changes to an existing blob if it has NOT been modified since the specified date and time. [--if-unmodified-since]",
            Type = PlugInPropertyType.Boolean
        )]
        public bool IfUnmodifiedSince { get; set; }

        /// <summary>
        /// Read only when IfUnmodifiedSince is true and formatted the same way as
        /// ModifiedSinceDateTime.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Settings", "Unmodified Since Date Time",
            Order = 30,
            Group = "Conditions",
            Type = PlugInPropertyType.DateTime
        )]
        [VisibilityRule("IfUnmodifiedSince", PlugInRuleOperator.EqualTo, "True")]
        public DateTime UnmodifiedSinceDateTime { get; set; }

        [DataMember(Order = 31)]
        [PlugInProperty("Settings", "Lease ID",
            Order = 31,
            Group = "Settings",
            Description = "ID of a lease on the existing blob. Required if the blob has an active lease. [--lease-id]",
            PlaceHolderText = "d25ea45d-b0fe-44fd-bc25-ae1c59756c30",
            Expandable = true,
            Validation = PluginValidationType.None
        )]
        public string LeaseId { get; set; }

        /// <summary>
        /// Zero, negative values and 2 add no argument. Only other positive values are passed as
        /// --max-connections.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty("Settings", "Max Connections",
            Order = 32,
            Group = "Settings",
            Default = "2",
            Description = "Maximum number of parallel connections to use when the blob size exceeds 64MB. Default is 2. [--max-connections]",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveInteger
        )]
        public int MaxConnections { get; set; }

        /// <summary>
        /// Emitted only when greater than zero, so the default of 0 adds no argument.
        /// </summary>
        [DataMember(Order = 33)]
        [PlugInProperty("Settings", "Maximum Size",
            Order = 33,
            Group = "Conditions",
            Default = "0",
            Description = "Maximum length in bytes permitted for an append blob. Leave as zero to use the default. [--maxsize-condition]",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0
        )]
        public int MaxSizeCondition { get; set; }

        /// <summary>
        /// A zero enum value adds no --type argument. Any other value is passed as its enum member
        /// name, via Enum.GetName.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty("Settings", "Blob Type",
            Order = 34,
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default",
            Description = "The type of blob to upload to. Defaults to 'page' for *.vhd files, or 'block' otherwise. Once a blob has been created, its type cannot be changed. [--type]"
        )]
        public AzureBlobType BlobType { get; set; }

        /// <summary>
        /// Emitted only for single-file uploads, and only when its enum value is non-zero.
        /// </summary>
        [DataMember(Order = 35)]
        [PlugInProperty("Settings", "Page Blob Tier",
            Order = 35,
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default",
            Description = "A page blob tier to set the blob to. The tier correlates to the size of the blob and number of allowed IOPS. This is only applicable to page blobs on premium storage accounts. [--tier]"
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        [VisibilityRule("BlobType", PlugInRuleOperator.EqualTo, "page")]
        public AzureBlobPricingTier Tier { get; set; } 

        [DataMember(Order = 36)]
        [PlugInProperty("Settings", "Validate content",
            Order = 36,
            Group = "Settings",
            Type = PlugInPropertyType.Boolean,
            Description = "Specifies that an MD5 hash shall be calculated for each chunk of the blob and verified by the service when the chunk has arrived. [--validate-content]"
        )]
        public bool ValidateContent { get; set; }

        /// <summary>
        /// Each non-blank line is trimmed and quoted if it contains a space. The lines are then
        /// joined with spaces into a single --metadata value.
        /// </summary>
        [DataMember(Order = 37)]
        [PlugInProperty("Settings", "MetaData",
            Order = 37,
            Group = "Settings",
            Description = "One key=value pair per line. [--metadata]",
            Expandable = true,
            Type = PlugInPropertyType.Memo
        )]
        public string[] MetaData { get; set; }

        [DataMember(Order = 38)]
        [PlugInProperty("Settings", "Socket Timeout (in seconds)",
            Order = 38,
            Group = "Settings",
            Default = "0",
            Description = "The socket timeout in seconds, used by the service to regulate data flow. [--socket-timeout]",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0
        )]
        public int SocketTimeout { get; set; }

        /// <summary>
        /// Zero, the default, adds no --timeout argument.
        /// </summary>
        [DataMember(Order = 39)]
        [PlugInProperty("Settings", "Command Timeout (in seconds)",
            Order = 39,
            Group = "Settings",
            Default = "0",
            Description = "The time in seconds to wait for blob(s) to upload. Leave zero to wait until complete. [--timeout]",
            UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0
        )]
        public int Timeout { get; set; }

        /// <summary>
        /// Only a single-file upload yields an ETag for this variable. In batch mode the value
        /// handed to SetVariableValue is null.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Variables", "ETag",
            Order = 40,
            Group = "Variables",
            Expandable = true,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the ETag of the uploaded blob."
        )]
        [VisibilityRule("UploadBatch", PlugInRuleOperator.EqualTo, "False")]
        public string ETagVariable { get; set; }

        /// <summary>
        /// Clears both cached paths so the next OnBeforeExecute expands SourceFile or SourceFolder
        /// again instead of reusing a previous run's path.
        /// </summary>
        public override void Initialise()
        {
            _sourceFilePath = null;
            _sourceFolderPath = null;
        }

        /// <summary>
        /// Resolves and checks the source for the active mode. It returns false, with an error
        /// logged, when the expanded value is blank or the path does not exist. Only when the check
        /// passes does it defer to the base class.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            if (UploadBatch)
            {
                // Expansion happens only when nothing is cached yet. A repeat call within the same
                // run reuses the anchored path stored at the end of an earlier successful call.
                if (_sourceFolderPath == null)
                {
                    _sourceFolderPath = context.ExpandSafeString(SourceFolder, "Source Folder");
                }

                if (string.IsNullOrWhiteSpace(_sourceFolderPath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to upload. No value was specified for the Source Folder."));
                    return false;
                }

                // The existence check runs on the workspace-anchored path, and that anchored form
                // is what gets cached for the command line.
                string sourceFolderPath = context.AnchorPathToWorkspace(_sourceFolderPath);
                if (!Directory.Exists(sourceFolderPath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "The Source Folder to upload. '" + sourceFolderPath + "' was not found"));
                    return false;
                }

                // Replaces the raw expanded value with the anchored one, trimmed, ready for
                // --source.
                _sourceFolderPath = sourceFolderPath.Trim();
            }
            else
            {
                if(_sourceFilePath == null)
                {
                    _sourceFilePath = context.ExpandSafeString(SourceFile, "Source File");
                }

                if (string.IsNullOrWhiteSpace(_sourceFilePath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to upload. No value was specified for the Source File."));
                    return false;
                }

                string sourceFilePath = context.AnchorPathToWorkspace(_sourceFilePath);
                // This is a file check, so a folder given as Source File fails here with a "not
                // found" error.
                if (!Alphaleonis.Win32.Filesystem.File.Exists(sourceFilePath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "The Source File to upload. '" + sourceFilePath + "' was not found"));
                    return false;
                }

                _sourceFilePath = sourceFilePath.Trim();
            }
                        
            // The base checks run only after the source checks succeed. Every early return above
            // skips them.
            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// Builds the arguments in a fixed order: "storage blob", the subcommand, the base class's
        /// common arguments, the mode-specific source and destination, then the shared headers,
        /// conditions and options. Most optional text values are expanded and left out when blank.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();

            arguments.Add("storage");
            arguments.Add("blob");
            // The subcommand decides which flags the mode-specific block below must supply.
            arguments.Add(UploadBatch ? "upload-batch" : "upload");

            // The common arguments go straight after the subcommand, ahead of every
            // action-specific flag.
            AppendCommonArgs(arguments, context);
            
            if (UploadBatch)
            {
                // The value is blank only when OnBeforeExecute has not cached a path, in which
                // case no --source is passed.
                if (!string.IsNullOrWhiteSpace(_sourceFolderPath))
                {
                    arguments.AddWithValue("--source", _sourceFolderPath, QuoteType.WhenSpacesDetected);
                }

                // Pattern is expanded here at command-build time, unlike the source path, which is
                // cached earlier.
                string patternValue = context.ExpandSafeString(Pattern, "Pattern");
                if (!string.IsNullOrWhiteSpace(patternValue))
                {
                    arguments.AddWithValue("--pattern", patternValue.Trim(), QuoteType.WhenSpacesDetected);
                }

                string destination = context.ExpandSafeString(ContainerName, "Container Name");
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    arguments.AddWithValue("--destination", destination.Trim(), QuoteType.WhenSpacesDetected);
                }

                string destinationPath = context.ExpandSafeString(DestinationPath, "Destination Path");
                if (!string.IsNullOrWhiteSpace(destinationPath))
                {
                    arguments.AddWithValue("--destination-path", destinationPath.Trim(), QuoteType.WhenSpacesDetected);
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_sourceFilePath))
                {
                    arguments.AddWithValue("--file", _sourceFilePath, QuoteType.WhenSpacesDetected);
                }

                // BlobName is checked before expansion. A blank setting takes the file name from
                // the cached path, and that name is not itself expanded. For example, a cached
                // path of C:\work\out\app.zip gives "app.zip".
                string blobName = BlobName;
                if (string.IsNullOrWhiteSpace(blobName))
                {
                    if (!string.IsNullOrWhiteSpace(_sourceFilePath))
                    {
                        blobName = Path.GetFileName(_sourceFilePath);
                    }
                }
                else
                {
                    // Only a non-blank setting is expanded, so a value that expands to blank ends
                    // with no --name at all.
                    blobName = context.ExpandSafeString(BlobName, "Blob Name");
                }

                if (!string.IsNullOrWhiteSpace(blobName))
                {
                    arguments.AddWithValue("--name", blobName.Trim(), QuoteType.WhenSpacesDetected);
                }

                string containerName = context.ExpandSafeString(ContainerName, "Container Name");
                if (!string.IsNullOrWhiteSpace(containerName))
                {
                    arguments.AddWithValue("--container-name", containerName.Trim(), QuoteType.WhenSpacesDetected);
                }
            }

            // The headers and ETag conditions below share one pattern: expand the setting, skip it
            // if blank, otherwise pass the trimmed value under its CLI flag.
            string cacheControl = context.ExpandSafeString(ContentCacheControlString, "Content Cache Control String");
            if (!string.IsNullOrWhiteSpace(cacheControl))
            {
                arguments.AddWithValue("--content-cache-control", cacheControl.Trim(), QuoteType.WhenSpacesDetected);
            }

            string contentDisposition = context.ExpandSafeString(ContentDisposition, "Content Disposition");
            if (!string.IsNullOrWhiteSpace(contentDisposition))
            {
                arguments.AddWithValue("--content-disposition", contentDisposition.Trim(), QuoteType.WhenSpacesDetected);
            }

            string contentEncoding = context.ExpandSafeString(ContentEncoding, "Content Encoding");
            if (!string.IsNullOrWhiteSpace(contentEncoding))
            {
                arguments.AddWithValue("--content-encoding", contentEncoding.Trim(), QuoteType.WhenSpacesDetected);
            }

            string contentLanguage = context.ExpandSafeString(ContentLanguage, "Content Language");
            if (!string.IsNullOrWhiteSpace(contentLanguage))
            {
                arguments.AddWithValue("--content-language", contentLanguage.Trim(), QuoteType.WhenSpacesDetected);
            }

            string contentMD5 = context.ExpandSafeString(ContentMD5, "Content MD5 Hash");
            if (!string.IsNullOrWhiteSpace(contentMD5))
            {
                arguments.AddWithValue("--content-md5", contentMD5.Trim(), QuoteType.WhenSpacesDetected);
            }

            string contentMIMEType = context.ExpandSafeString(ContentType, "Content MIME Type");
            if (!string.IsNullOrWhiteSpace(contentMIMEType))
            {
                arguments.AddWithValue("--content-type", contentMIMEType.Trim(), QuoteType.WhenSpacesDetected);
            }

            string ifMatch = context.ExpandSafeString(ContentETagToAllow, "Content ETag To Allow ");
            if (!string.IsNullOrWhiteSpace(ifMatch))
            {
                arguments.AddWithValue("--if-match", ifMatch.Trim(), QuoteType.WhenSpacesDetected);
            }

            string ifNoneMatch = context.ExpandSafeString(ContentETagToDisallow, "Content ETag To Disallow ");
            if (!string.IsNullOrWhiteSpace(ifNoneMatch))
            {
                arguments.AddWithValue("--if-none-match", ifNoneMatch.Trim(), QuoteType.WhenSpacesDetected);
            }

            // Conditional dates are never expanded. They come straight from the DateTime settings.
            if (IfModifiedSince)
            {
                DateTime modifiedSince = ModifiedSinceDateTime;
                // ToUniversalTime treats a DateTime of Unspecified kind as local time and leaves
                // one of Utc kind unchanged.
                modifiedSince = modifiedSince.ToUniversalTime();
                // Produces date, a literal T, hours and minutes, and a literal Z. Seconds and
                // fractions are not included.
                string conditionValue = modifiedSince.ToString("yyy-MM-dd'T'HH:mm'Z'");
                arguments.AddWithValue("--if-modified-since", conditionValue, QuoteType.WhenSpacesDetected);
            }

            if (IfUnmodifiedSince)
            {
                DateTime unmodifiedSince = UnmodifiedSinceDateTime;
                unmodifiedSince = unmodifiedSince.ToUniversalTime();
                string conditionValue = unmodifiedSince.ToString("yyy-MM-dd'T'HH:mm'Z'");
                arguments.AddWithValue("--if-unmodified-since", conditionValue, QuoteType.WhenSpacesDetected);
            }

            string leaseID = context.ExpandSafeString(LeaseId, "Lease ID");
            if (!string.IsNullOrWhiteSpace(leaseID))
            {
                arguments.AddWithValue("--lease-id", leaseID.Trim(), QuoteType.WhenSpacesDetected);
            }

            // Avoids emitting a flag for 2, which the property's description gives as the default.
            if (MaxConnections > 0 && MaxConnections != 2)
            {
                arguments.AddWithValue("--max-connections", MaxConnections.ToString());
            }

            if(MaxSizeCondition > 0)
            {
                arguments.AddWithValue("--maxsize-condition", MaxSizeCondition.ToString());
            }

            // Expands every line first. Blank lines are then skipped in the loop, so stray empty
            // lines in the memo add nothing.
            string[] metadata = context.ExpandSafeStrings(MetaData, "MetaData");
            string metaDataValues = string.Empty;

            foreach (string meta in metadata)
            {
                if (!string.IsNullOrWhiteSpace(meta))
                {
                    string metaDataEntry = meta.Trim();
                
                    // Quoting is done here rather than by AddWithValue, which is called with no
                    // quote type for --metadata. For example, the lines "env=prod" and "note=two
                    // words" produce env=prod "note=two words".
                    if (metaDataEntry.Contains(" "))
                    {
                        metaDataEntry = "\"" + metaDataEntry + "\"";
                    }

                    metaDataValues += metaDataEntry + " ";
                }
            }

            // Catches both an empty array and lines that are all blank, since either leaves only
            // an empty string.
            if (!string.IsNullOrWhiteSpace(metaDataValues))
            {
                arguments.AddWithValue("--metadata", metaDataValues.Trim());
            }

            // The tier is skipped for batch uploads, matching the property's visibility rule.
            if (!UploadBatch)
            {
                if (Tier != 0)
                {
                    arguments.AddWithValue("--tier", Enum.GetName(typeof(AzureBlobPricingTier), Tier));
                }
            }

            if (BlobType != 0)
            {
                arguments.AddWithValue("--type", Enum.GetName(typeof(AzureBlobType), BlobType));
            }

            // A flag with no value, added only when the option is on.
            if (ValidateContent)
            {
                arguments.Add("--validate-content");
            }

            // Both timeouts add nothing when they are zero.
            if (SocketTimeout > 0)
            {
                arguments.AddWithValue("--socket-timeout", SocketTimeout.ToString());
            }

            if(Timeout > 0)
            {
                arguments.AddWithValue("--timeout", Timeout.ToString());
            }

            return arguments;
        }

        /// <summary>
        /// BlobName is trimmed, with null treated as empty. A literal value that is not a valid
        /// relative URI makes Validate throw ValidationException rather than return false. Values
        /// recognised as expressions skip the URI check.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            string blobName = (BlobName ?? string.Empty).Trim();
            if(!blobName.IsExpression() && !Uri.TryCreate(blobName, UriKind.Relative, out Uri uri))
            {
                throw new ValidationException("Blob Name contains invalid URL characters. ");
            }

            return base.Validate(context);
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            // The base result decides first. Output is parsed only when the base result succeeded
            // and the command is "main"; any other command returns the base result unchanged.
            bool result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            if (!result || commandName != "main")
            {
                return result;
            }

            try
            {
                string eTagValue = null;

                if (UploadBatch)
                {
                    // In batch mode every JSON object in the output is collected. Finding none
                    // fails the step, even after a successful exit.
                    IList<JObject> jsonObjects = consoleOutput.ExtractAllJsonObjects();

                    if(jsonObjects == null || jsonObjects.Count < 1)
                    {
                        return false;
                    }

                    // Begin and End messages stay paired, because both branches return before
                    // Begin when no JSON is found.
                    context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Success, "Results"));
                    
                    foreach (JObject value in jsonObjects)
                    {
                        if (value is JObject jsonObject)
                        {
                            // Each uploaded blob's name, modified time, type and ETag are logged.
                            // The ETag is not kept here, so eTagValue stays null in batch mode.
                            ExtractAndOutputJsonValue(context, jsonObject, "Blob", "Blob");
                            ExtractAndOutputJsonValue(context, jsonObject, "Last Modified", "['Last Modified']");
                            ExtractAndOutputJsonValue(context, jsonObject, "Type", "Type");
                            ExtractAndOutputJsonValue(context, jsonObject, "ETag", "eTag");
                        }
                    }
                }
                else
                {
                    // A single upload uses only the first JSON object. Its etag becomes the value
                    // written to ETagVariable.
                    JObject jsonObject = consoleOutput.ExtractFirstJsonObject();

                    if (jsonObject == null)
                    {
                        return false;
                    }

                    context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Success, "Results"));

                    eTagValue = ExtractAndOutputJsonValue(context, jsonObject, "ETag", "etag");
                    ExtractAndOutputJsonValue(context, jsonObject, "Last Modified", "lastModified");
                }

                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Success, "Results"));

                // Runs in both modes, and in batch mode it receives the null eTagValue.
                SetVariableValue(context, ETagVariable, eTagValue);
            }
            catch (JsonReaderException jex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + jex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Error output, warnings, log levels other than Normal and commands other than "main" go
        /// to the base handler. Standard output of "main" at Normal level returns null without
        /// reaching it, while OnInterpretResult logs selected fields from that output instead.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
            {
                return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
            }
            else
            {
                return null;
            }
        }
    }
}

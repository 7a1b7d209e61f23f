using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.ComponentModel;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    [PlugIn("Archivers", "7-Zip Extract", DefaultInstanceName = "7-Zip Extract [${ArchiveFile}]",
        HelpUrlKey = "SevenZipExtractActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources",
        Keywords = "seven zip extract,7zip extract")]
    /// <summary>
    /// An action to extract an archive using 7-Zip.
    /// </summary>
    public class SevenZipExtractAction : BuildExecuteAction
    {
        /// <summary>
        /// Marker value for a password that was not carried over. It is never encrypted into
        /// PrivatePassword, and it is never masked by the Password getter.
        /// </summary>
        private const string NotCopiedValue = "_ʘʘ_(Not Copied)_ʘʘ_";
       
        /// <summary>
        ///  Gets or sets the path and file name of the archive to extract.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("General", "Archive File", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true,
            Description = "The path and file name of the archive to extract.",
            PlaceHolderText = "$Source.MyRepository$\\src\\zipToExtract.7z"
        )]
        public string ArchiveFile { get; set; }

        /// <summary>
        ///  Gets or sets the directory where the archive contents are to be extracted to.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("General", "Output Directory", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true,
            Description = "Extract the archive to this directory. [-o]",
            PlaceHolderText = "$Workspace$\\Output\\extractedFiles\\")]
        public string ArchiveOutputDirectory { get; set; }

        /// <summary>
        /// Holds the plain password for editing. Only PrivatePassword, in encrypted form, is
        /// serialized.
        /// </summary>
        private string _password { get; set; }

        /// <summary>
        ///  Gets or sets the password to use when decrypting and extracting the archive.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Options", "Password", Type = PlugInPropertyType.Password, Group = "Options", Description = "The password required to decrypt and extract the archive. [-p]")]
        public string Password
        {
            // Returns the mask whenever a real value is held, so the plain password never leaves
            // this getter. Null and the not-copied marker are passed through unchanged so callers
            // can tell "no password" and "not copied" apart.
            get { return _password == null || _password == NotCopiedValue ? _password : "**********"; }
            set { _password = value; }
        }

        /// <summary>
        /// Gets or sets the mode to use when handling overwrite prompting
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Overwrite Mode", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public OverwriteMode Mode { get; set; }

        /// <summary>
        ///  Gets or sets the password to use when decrypting and extracting the archive.
        /// </summary>
        [DataMember(Order = 6)]
        [PrivateField]
        public string PrivatePassword { get; set; }

        /// <summary>
        /// Defines the overwrite modes.
        /// OverwriteAll = Always overwrite existing files on extraction.
        /// Skip = Always skip existing files on extraction.
        /// RenameExtractingFiles = Rename existing files on extraction.
        /// RenameExistingFiles  = Rename existing files.
        /// </summary>
        public enum OverwriteMode
        {
            OverwriteAll,
            Skip,
            RenameExtractingFiles,
            RenameExistingFiles,
        }

        /// <summary>
        /// Gets the working directory to use for the process.
        /// </summary>
        /// <returns>The process working directory.</returns>
        /// <param name="context">The build expansion context to use for expanding variables in the process working directory.</param>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string archiveFile = context.ExpandSafeString(ArchiveFile, "Archive File");
            string archiveFilePath = context.AnchorPathToWorkspace(archiveFile);
            try
            {
                // Uses the folder holding the archive, so relative paths inside 7-Zip resolve
                // beside it.
                return Path.GetDirectoryName(archiveFilePath);
            }
            catch (Exception ex)
            {
                throw new SteppingException($"An error occurred while getting working directory from the archive file '{archiveFilePath}'. Details: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets the command-line for the process execution.
        /// </summary>
        /// <returns>The command line to execute.</returns>
        /// <param name="context">The build expansion context to use for expanding variables in the command-line.</param>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            string archiveFile = context.AnchorPathToWorkspace(context.ExpandSafeString(ArchiveFile, "Archive File"));
            string archiveOutputDirectory = context.AnchorPathToWorkspace(context.ExpandSafeString(ArchiveOutputDirectory, "Output Directory"));

            var args = new ProcessArguments(string.Empty);

            // "x" must come first, because 7-Zip takes the command before the archive and
            // switches.
            args.Add("x");
            args.Add(archiveFile, QuoteType.WhenSpace);
            args.AddWithValue("-o", archiveOutputDirectory, QuoteType.WhenSpace);

            // The decrypted password is added only when it is non-empty, so the -p switch never
            // appears with an empty value. The final true argument on the -p call is passed along
            // with the password.
            if (!string.IsNullOrEmpty(PrivatePassword))
            {
                var decryptedPassword = PrivatePassword.Decrypt();
                if (!string.IsNullOrEmpty(decryptedPassword))
                    args.AddWithValue("-p", decryptedPassword, QuoteType.WhenSpace, true);
            }

            // Each mode maps to one 7-Zip -ao switch. An enum value outside these cases adds no
            // switch.
            switch (Mode) {
                case OverwriteMode.OverwriteAll:
                    args.Add("-aoa");
                    break;
                case OverwriteMode.Skip:
                    args.Add("-aos");
                    break;
                case OverwriteMode.RenameExtractingFiles:
                    args.Add("-aou");
                    break;
                case OverwriteMode.RenameExistingFiles:
                    args.Add("-aot");
                    break;
            }

            return args;
        }

        #region Add-in Related
        /// <summary>
        /// Gets the property collector pattern used to match a property collector to this action.
        /// </summary>
        /// <value>The property collector pattern.</value>
        public override string PropertyCollectorPattern
        {
            // Matches the collector named "7-Zip" itself or any name starting with "7-Zip.".
            get { return "^7-Zip(?:\\.|$)"; }
        }

        /// <summary>
        /// Gets the action's default property collectors.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{3D1A9BF8-CA5D-4389-89C4-90D39D3BA0C3}"), "7-Zip", "Default property collector for 7-Zip.", new PathFinderPlugIn
                {
                    Executable = "7z.exe",
                    PropertyName = "Path",
                    SearchPaths = new[]
                    {
                        @"%PROGRAMFILES%\7-Zip\",
                        @"%PROGRAMFILES(x86)%\7-Zip\",
                        @"%PATH%"
                    }
                })
            };
        }

        public override void SetProtectedProperties()
        {
            // A value that fails to decrypt is handled by TryDecrypt rather than thrown from here.
            _password = PrivatePassword == null ? null : PrivatePassword.TryDecrypt();
        }

        public override void UpdatePrivateProperties()
        {
            // Skips null, the not-copied marker and the mask string. Re-encrypting the mask would
            // overwrite the stored password with asterisks.
            if (_password != null && _password != NotCopiedValue && _password != "**********")
                PrivatePassword = _password.Encrypt();
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivatePassword;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Sets the protected value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="value">Value.</param>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                // Returning false leaves the existing encrypted password untouched.
                if (value == NotCopiedValue) return false;
                PrivatePassword = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override void OnDeserialized()
        {
            // Re-encrypts any plain value set during deserialization, so PrivatePassword matches
            // _password.
            UpdatePrivateProperties();
        }

        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(ArchiveFile))
                throw new ValidationException("Archive File is required");

            if (string.IsNullOrWhiteSpace(ArchiveOutputDirectory))
                throw new ValidationException("Output Directory is required");

            // The last flag differs between the two calls, so the file and directory fields are
            // checked under different rules.
            ExpressionUtils.ValidateExpressionPathField(ArchiveFile, "Archive File", false, false);
            ExpressionUtils.ValidateExpressionPathField(ArchiveOutputDirectory, "Output Directory", false, true);

            return base.Validate(context);
        }
        #endregion
    }
}

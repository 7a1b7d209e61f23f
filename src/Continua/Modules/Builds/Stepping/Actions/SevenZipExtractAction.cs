/*
 * Runs 7-Zip to extract an archive as a build step, supplying the base execute action with
 * environment variables, a working directory and a command line. The working directory is the
 * archive's own folder, and the command line extracts with full paths into the output directory,
 * adding a password and an overwrite switch where set. The password is held in three forms:
 * plaintext in _password, encrypted in PrivatePassword (the stored value), and a fixed mask
 * returned by Password. SetProtectedProperties decrypts PrivatePassword into _password, while
 * UpdatePrivateProperties and OnDeserialized re-encrypt _password into PrivatePassword unless it
 * holds the mask. A default property collector locates 7z.exe on the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared;
using Continua.Stepping;
using Continua.Common;
using Continua.Shared.Extensions;
using Continua.Properties.PlugIns;
using Continua.Properties;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("Archivers", "7-Zip Extract", DefaultInstanceName="7-Zip Extract [${ArchiveFile}]", HelpUrlKey = "SevenZipExtractActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("Environment", 2)]
    [PlugInGroupOrder("Options", 1)]
    public class SevenZipExtractAction : BuildExecuteAction, IRemote
    {
        #region Nested types

        /// <summary>
        /// Each value maps to one 7-Zip overwrite switch in GetCommandLine, and OverwriteAll is the
        /// default as the first member.
        /// </summary>
        public enum OverwriteMode {OverwriteAll, Skip, RenameExtractingFiles, RenameExistingFiles}

        #endregion

        #region Properties

        [DataMember(Order = 1)]
        [PlugInProperty("General", "Archive File", Type = PlugInPropertyType.String, IsRequired = true, Expandable = true, Description = "The path and file name of the archive to extract.", PlaceHolderText = @"$Source.MyRepository$\src\zipToExtract.7z")]
        public string ArchiveFile { get; set; }

        [DataMember(Order= 2)]
        [PlugInProperty("General", "Output Directory", Type=PlugInPropertyType.String, IsRequired=true, Expandable=true, Description = "Extract the archive to this directory.", PlaceHolderText = @"$Workspace$\Output\extractedFiles\")]
        public string ArchiveOutputDirectory { get; set; }

        [PlugInProperty("Options", "Password", Type=PlugInPropertyType.EncryptedString, Group = "Options", Description = "The password required to decrypt and extract the archive.")]
        [DataMember(Order= 3)]
        public string Password { get { return this._password == null ? null : "**********"; } set { this._password = value; } }

        [PlugInProperty("Options", "Overwrite Mode", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 4)]
        public OverwriteMode Mode { get; set; }

        [PlugInProperty("Environment", "Environment Variables", Group="Environment", Type = PlugInPropertyType.MultiLineString, Description = "Specify 1 name & value pair per line", MaxLength=10240, Expandable=true, PlaceHolderText="variable_name=variable_value", FullWidth=true, Size=12)]
        [DataMember(Order= 5)]
        public string[] EnvironmentVariables { get; set; }

        /// <summary>
        /// Holds the plaintext or the mask, never the encrypted form.
        /// </summary>
        private string _password { get; set; }

        /// <summary>
        /// Encrypted copy of the password, and the only form GetCommandLine and GetDecryptedValue
        /// read.
        /// </summary>
        [PrivateField]
        [DataMember(Order = 6)]
        public string PrivatePassword { get; set; }

        #endregion

        #region Methods

        protected override string[] GetEnvironmentVars()
        {
            // Lines are returned as entered, one name=value pair per line.
            return this.EnvironmentVariables;
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var expandedArchiveFile = context.ExpandQueries(this.ArchiveFile, true);
            var fullArchiveFile = context.AnchorPathToWorkspace(expandedArchiveFile);

            var workingDirectory = string.Empty;

            try
            {
                // Failures from an invalid path are rethrown as a SteppingException that keeps the
                // original as its inner exception.
                workingDirectory = System.IO.Path.GetDirectoryName(fullArchiveFile);
            }
            catch(Exception ex)
            {
                throw new SteppingException(string.Format("An error occurred while getting working directory from the archive file '{0}'. Details: {1}", fullArchiveFile, ex.Message), ex);
            }

            return workingDirectory;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // get expanded, full paths for the arch file and the output directory
            var expandedArchiveFile = context.ExpandQueries(this.ArchiveFile);
            var expandedOutputDirectory = context.ExpandQueries(this.ArchiveOutputDirectory);
            var fullArchivePath = context.AnchorPathToWorkspace(expandedArchiveFile);
            var fullOutputPath = context.AnchorPathToWorkspace(expandedOutputDirectory);

            // build the process arguments
            var args = new ProcessArguments(string.Empty);
            args.Add("x", false); // 'x' extract with full path names
            // With logValue false, the archive path, output path and password stay out of the
            // logged command line.
            args.Add(fullArchivePath, QuoteType.Always, logValue: false);
            args.AddWithValue("-o", fullOutputPath, QuoteType.Always, logValue: false);
            // The password comes from the encrypted PrivatePassword, and the -p switch is added
            // only when it decrypts to a non-empty value.
            if (!string.IsNullOrEmpty(this.PrivatePassword))
            {
                var decryptedPassword = this.PrivatePassword.Decrypt();
                if (!string.IsNullOrEmpty(decryptedPassword)) args.AddWithValue("-p", decryptedPassword, QuoteType.Always, logValue: false);
            }

            // A Mode value outside the four enum members adds no overwrite switch.
            switch (this.Mode)
            {
                case OverwriteMode.OverwriteAll:
                    args.Add("-aoa", false);
                    break;
                case OverwriteMode.Skip:
                    args.Add("-aos", false);
                    break;
                case OverwriteMode.RenameExtractingFiles:
                    args.Add("-aou", false);
                    break;
                case OverwriteMode.RenameExistingFiles:
                    args.Add("-aot", false);
                    break;
            }

            return args;
        }

        public override string PropertyCollectorPattern
        {
            // Matches collector names starting with "7-Zip", such as the default collector below.
            get { return @"^7-Zip.*"; }
        }

        public override System.Collections.Generic.IEnumerable<Continua.Properties.PropertyCollector> GetDefaultCollectors()
        {
            // Searches the 32-bit and 64-bit Program Files 7-Zip folders and then PATH for 7z.exe,
            // stores its location as property "Path", and runs on the agent.
            return new[]
            {
                new Continua.Properties.PropertyCollector(new Guid("{3D1A9BF8-CA5D-4389-89C4-90D39D3BA0C3}"), "7-Zip", "Default property collector for 7-Zip.",
                                                new PathFinderPlugIn
                                                {
                                                    Executable = "7z.exe",
                                                    PropertyName = "Path",
                                                    SearchPaths = new[] { "%PROGRAMFILES%\\7-Zip\\", "%PROGRAMFILES(x86)%\\7-Zip\\", "%PATH%" }
                                                },
                                                PropertyCollectorRunOn.Agent)
            };

        }

        public override bool Validate()
        {
            // Accepts every configuration.
            return true;
        }

        public override void SetProtectedProperties()
        {
            // if there is a value, decrypt & store it
            this._password = string.IsNullOrEmpty(this.PrivatePassword) ? null : this.PrivatePassword.Decrypt();
        }

        public override void UpdatePrivateProperties()
        {
            // if we have an un-changed and decrypted value, encrypt it & store it
            if (this._password != null && this._password != "**********") this.PrivatePassword = this._password.Encrypt();
        }

        public override object GetDecryptedValue(string propertyName)
        {
            // Any property name other than "Password", or a null PrivatePassword, yields null.
            var returnValue = propertyName == "Password" && (this.PrivatePassword != null) ? this.PrivatePassword.Decrypt() : null;
            return returnValue;
        }

        public override void OnDeserialized()
        {
            // Running this after deserialization turns a plaintext _password set through Password
            // into its encrypted form.
            this.UpdatePrivateProperties();
        }
        #endregion

    }
}

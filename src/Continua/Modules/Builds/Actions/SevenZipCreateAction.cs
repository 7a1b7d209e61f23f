/*
 * Builds the 7-Zip command line for a build action that adds files to an archive, then logs the
 * matched files and cleans up after 7-Zip runs. GetCommandLine expands the archive path and root
 * directory and applies the IfExists rule to any existing archive. It then matches the file
 * patterns under the root and writes their root-relative paths to a temporary list file, which
 * 7-Zip reads through an @ argument. It stores the matcher, the matched paths, the expanded
 * patterns and the list-file path in fields that OnBeforeRunProcess and OnInterpretResult read
 * later. The password is kept twice: as plaintext in _password for editing and encrypted in
 * PrivatePassword for storage and use, with several overrides moving it between the two.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions
{
	[DataContract]
	[PlugInGroupOrder("Settings", 1)]
	[PlugInGroupOrder("Options", 2)]
	[PlugInGroupOrder("Environment", 3)]
	[PlugIn("Archivers", "7-Zip Create", HelpUrlKey = "SevenZipCreateActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", DefaultInstanceName = "7-Zip Create [${ArchiveFile}]", Keywords = "seven zip create,7zip create")]
    public class SevenZipCreateAction : BuildExecuteAction, IDisposable
    {
	    /// <summary>
	    /// Plaintext password, set through the Password setter or by SetProtectedProperties; the
	    /// Password getter never returns it, only null, the sentinel string or a mask.
	    /// </summary>
	    private string _password;
	    /// <summary>
	    /// Nullable so that a value never set reads as 1000 through MaximumFilestoLog.
	    /// </summary>
	    private int? _maximumFilestoLog;
	    /// <summary>
	    /// Temporary list file written by GetCommandLine; OnInterpretResult deletes it unless
	    /// SkipTemporaryListFileDeletion is set.
	    /// </summary>
	    private string _tempListFilePath;
	    private string[] _expandedFilePatterns;
	    /// <summary>
	    /// Created in GetCommandLine and disposed either after logging in OnBeforeRunProcess or in
	    /// Dispose.
	    /// </summary>
	    private FileMatcher _fileMatcher;
	    /// <summary>
	    /// Full paths of matched files; each must start with the expanded root directory, because
	    /// GetCommandLine strips that prefix by length.
	    /// </summary>
	    private List<string> _matchingFilePaths = new List<string>();
			
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Archive File", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Order = 1, Description = "Where the archive should be created, including file name.", PlaceHolderText =@"$Workspace$\Output\myZippedFiles.7z")]
        public string ArchiveFile { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Files", "Root Directory", Type = PlugInPropertyType.Text, Order = 2, IsRequired = true, Expandable = true, Description = "Directory to archive (includes subfolders).", PlaceHolderText =@"$Source.MyRepository$\src\directoryToZip")]
        public string RootDirectory { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "File Names / Patterns", Type = PlugInPropertyType.Memo, MaxLength = 10240, Order = 3, Patternable = true, Expandable = true, Description = "Files/patterns to archive. These must be relative to <b>Root directory</b>.", PlaceHolderText = "**.exe")]
        public string[] FilePatterns { get; set; }

		[DataMember(Order = 4)]
		[PlugInProperty("Files", "Log files which match pattern", Order = 4, Type = PlugInPropertyType.Boolean)]
		public bool LogMatchingFiles { get; set; }

		[DataMember(Order = 5)]
		[PlugInProperty("Settings", "Archive Type", Type = PlugInPropertyType.Selection, Order = 5, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Settings")]
		public ArchiveType Type { get; set; }
		
		[DataMember(Order = 6)]
		[PlugInProperty("Settings", "Password", Order = 6, Description = "Encrypt the archive with this password. [-p]", Type = PlugInPropertyType.Password, Group="Settings")]
		public string Password
		{
			// Returns null or the sentinel string unchanged and masks any other value as ten
			// asterisks. UpdatePrivateProperties ignores that mask, so reading the property and
			// setting it back does not replace the real password.
			get { return _password == null || _password == "_ʘʘ_(Not Copied)_ʘʘ_" ? _password : "**********"; }
			set { _password = value; }
		}
		
		/// <summary>
		/// Encrypted password that the run actually uses; GetCommandLine decrypts it into the -p
		/// switch.
		/// </summary>
		[DataMember(Order = 7), PrivateField]
		public string PrivatePassword { get; set; }

		[DataMember(Order = 8)]
		[PlugInProperty("Settings", "If Archive Exists", Type = PlugInPropertyType.Selection, Order = 8, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), UseSmallInputBox = true, Group = "Settings")]
		public OverwriteMode IfExists { get; set; }

		/// <summary>
		/// Used only for Zip archives; it is hidden for Tar, and 7z archives use SZCompressionLevel
		/// instead.
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Settings", "Compression Level", Type = PlugInPropertyType.Selection, Order = 8, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description="Sets the compression level, controlling the balance between speed and compression ratio. [-mx]", Group = "Settings", Default = "Normal")]
		[VisibilityRule("Type", PlugInRuleOperator.NotEqualTo, "Tar")]
		[VisibilityRule("Type", PlugInRuleOperator.NotEqualTo, "SevenZ")]
		public CompressionLevels CompressionLevel { get; set; }

		/// <summary>
		/// Separate enum for 7z because it adds None (0) on top of the Zip levels; the numeric
		/// value goes straight to -mx.
		/// </summary>
		[DataMember(Order = 10)]
		[PlugInProperty("Settings", "Compression Level", Type = PlugInPropertyType.Selection, Order = 10, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Settings", UseSmallInputBox = true, Description="Sets the compression level, controlling the balance between speed and compression ratio. [-mx]", Default = "Normal")]
		[VisibilityRule("Type", PlugInRuleOperator.EqualTo, "SevenZ")]
		public SZCompressionLevels SZCompressionLevel { get; set; }

		/// <summary>
		/// Hidden when IfExists is Update, though GetCommandLine still sends -ms on or off
		/// according to the stored value.
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Settings", "Solid Mode [-ms=on]", Type = PlugInPropertyType.Boolean, Order = 11, Group = "Settings", Default = "True")]
		[VisibilityRule("Type", PlugInRuleOperator.EqualTo, "SevenZ")]
		[VisibilityRule("IfExists", PlugInRuleOperator.NotEqualTo, "Update")]
		public bool SolidMode { get; set; }

		[DataMember(Order = 12)]
		[PlugInProperty("Settings", "Create Self Extracting Archive (SFX) [-sfx]", Type = PlugInPropertyType.Boolean, Order = 12, Group = "Settings")]
		[VisibilityRule("Type", PlugInRuleOperator.EqualTo, "SevenZ")]
		[VisibilityRule("IfExists", PlugInRuleOperator.NotEqualTo, "Update")]
		public bool CreateSFX { get; set; }
		
		[DataMember(Order = 13)]
		[PlugInProperty("Settings", "Multithreaded Mode [-mmt=on]", Type = PlugInPropertyType.Boolean, Order = 13, Group = "Settings")]
		[VisibilityRule("Type", PlugInRuleOperator.EqualTo, "SevenZ")]
		public bool MultithreadedMode { get; set; }
		
		[DataMember(Order = 14)]
		[PlugInProperty("Settings", "Output Verbosity", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Settings", Order = 14, Default="Minimal", UseSmallInputBox=true, HoverInformation="<dl>\r\n\t<dt>Minimal output:</dt>\r\n\t<dd>Only essential information, such as the operation summary, is displayed.</dd>\r\n\t<dt>Detailed output:</dt>\r\n\t<dd>Shows the names of files being added, extracted, or processed.</dd>\r\n\t<dt>Debug output:</dt>\r\n\t<dd>Full debug output. Includes detailed file info, metadata, and internal processing messages.</dd>\r\n</dl>", 
			Description="The level of output from the 7-Zip command line [-bbX]")]
		public VerbosityLevels OutputVerbosity { get; set; }

		[DataMember(Order = 15)]
		[PlugInProperty("Options", "Skip deletion of temporary list file", Type = PlugInPropertyType.Boolean, Order = 15, Group="Options", Description="A list of files is created to pass to the 7Zip command line ")]
		public bool SkipTemporaryListFileDeletion { get; set; }

		[DataMember(Order = 16)]
		[PlugInProperty("Options", "Max Files To Log", Group="Options", Type = PlugInPropertyType.Numeric, Order = 16, Default="1000", UseSmallInputBox=true)]
		[VisibilityRule("LogMatchingFiles", PlugInRuleOperator.EqualTo, "True")]
		public int MaximumFilestoLog
		{
			// Falls back to 1000 when no value has been stored.
			get => _maximumFilestoLog ?? 1000;
			set => _maximumFilestoLog = value;
		}
		public enum ArchiveType
        {
            Zip=0,
			/// <summary>
			/// The Description text is what GetDescription passes with -t, so SevenZ sends "7z"
			/// while Zip and Tar send their enum names.
			/// </summary>
			[Description("7z")] SevenZ=1,
            Tar
        }
        public enum CompressionLevels
        {
            /// <summary>
            /// Each numeric value is written as the -mx argument, e.g. Maximum sends 7.
            /// </summary>
            Fastest=1, Fast=3, Normal=5, Maximum=7, Ultra=9
        }
		public enum SZCompressionLevels
		{
			None=0, Fastest=1, Fast=3, Normal=5, Maximum=7, Ultra=9
		}
        public enum OverwriteMode
        {
            Fail, Overwrite, Update
        }

        /// <summary>
        /// The numeric value becomes X in -bbX; Minimal (0) adds no switch at all.
        /// </summary>
        public enum VerbosityLevels             // bbX
        {
	        Minimal,
            Detailed,	// -bb1
	        Debug       // -bb2
        }

		/// <summary>
		/// Does nothing unless logging is on and GetCommandLine has left a matcher. Every matched
		/// path goes into a dictionary passed to the logger with the label "Added". The matcher is
		/// then disposed and nulled, so the list is not logged twice and Dispose has nothing left
		/// to release.
		/// </summary>
		protected override bool OnBeforeRunProcess(IBuildSteppingContext context)
		{
			if (!LogMatchingFiles || _fileMatcher == null)
				return true;

			var filesToExclude = _matchingFilePaths.ToDictionary(x => x, x => string.Empty);
			context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "List of files matching patterns"), false);
			PatternMatchedFilesLogger.LogFiles(_expandedFilePatterns, _fileMatcher, context, filesToExclude, null, "Added");
			context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, String.Empty), false);

			_fileMatcher.Dispose();
			_fileMatcher = null;

			return true;
		}

		/// <summary>
		/// Uses the same expanded root as GetCommandLine, so the root-relative paths in the list
		/// file resolve against the process's working directory.
		/// </summary>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{			
			var pathRoot = context.ExpandSafeString(RootDirectory, "Root Directory");
			return context.AnchorPathToWorkspace(pathRoot);
		}
		
		/// <summary>
		/// Cleanup runs whatever the exit code is. A failed delete only produces a warning and
		/// never changes the result from the base class.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
		{				
			if (!string.IsNullOrEmpty(_tempListFilePath) && File.Exists(_tempListFilePath))
			{
				if (SkipTemporaryListFileDeletion)
				{
					context.SendLogMessage(new Message(MessageStatusType.Information, $"Skipping deletion of temporary list file: {_tempListFilePath}", true), false);
				}
				else
				{
					try
					{
						File.Delete(_tempListFilePath);
					}
					catch (Exception ex)
					{
						context.Log.Warning("Actions", $"Could not delete the 7Zip Create action temporary file '{_tempListFilePath}'  as the following error was thrown. {ex}");
					}
				}
			}

			return base.OnInterpretResult(context, commandName, exitCode, output);
		}
		
		/// <summary>
		/// Order matters here. The archive check and directory creation run before matching, and
		/// the temp list file is written last so its path can be appended after the archive name.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			var pathFilePath = context.ExpandSafeString(ArchiveFile, "Archive File");
			var expandedArchiveFile = context.AnchorPathToWorkspace(pathFilePath);
			// Fail throws if the archive exists, Overwrite deletes it first, and Update leaves it
			// in place so the "a" command adds to the existing archive.
			if (File.Exists(expandedArchiveFile) && IfExists == OverwriteMode.Fail)
				throw new SteppingException(String.Concat("File ", expandedArchiveFile, " already exists"));
			else if (File.Exists(expandedArchiveFile))
			{
				if (IfExists == OverwriteMode.Overwrite)
					File.Delete(expandedArchiveFile);
			}

			FileInfo zipFile;
			// Turns invalid-path and access errors from FileInfo into SteppingException with the
			// path in the message; any other exception is rethrown unchanged.
			try
			{
				zipFile = new FileInfo(expandedArchiveFile);
			}
			catch (Exception ex)
			{
				if (ex is NotSupportedException || ex is System.ArgumentException)
					throw new SteppingException("The archive file path '" + expandedArchiveFile + "' is invalid. Details: " + ex.Message, ex);
				else if (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
					throw new SteppingException("Access is denied to archive file path '" + expandedArchiveFile + "'. Details: " + ex.Message, ex);
				throw;
			}

			// Creates the archive's parent directory if it is missing, mapping IO, path and access
			// errors to SteppingException in the same way.
			if (!Directory.Exists(zipFile.DirectoryName))
			{
				try
				{
					Directory.CreateDirectory(zipFile.DirectoryName);
				}
				catch (Exception ex)
				{
					if (ex is NotSupportedException || ex is System.ArgumentException || ex is DirectoryNotFoundException || ex is IOException)
						throw new SteppingException("The archive file directory '" + zipFile.DirectoryName + "' is invalid. Details: " + ex.Message, ex);
					else if (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
						throw new SteppingException("Access is denied to archive file directory '" + zipFile.DirectoryName + "'. Details: " + ex.Message, ex);
					throw;
				}
			}

			var pathRoot = context.ExpandSafeString(RootDirectory, "Root Directory");
			var expandedRootDirectory = context.AnchorPathToWorkspace(pathRoot);
			// A null anchored root becomes empty, so the Length and EndsWith calls below cannot
			// throw.
			expandedRootDirectory = expandedRootDirectory ?? string.Empty;

			_expandedFilePatterns = context.ExpandSafeStrings(FilePatterns, "File Names / Patterns");
			// The matcher gets the logging flag and limit here and is kept in a field for
			// OnBeforeRunProcess.
			_fileMatcher = new FileMatcher(LogMatchingFiles, MaximumFilestoLog);
			_matchingFilePaths = _fileMatcher.GetMatches(_expandedFilePatterns, null, expandedRootDirectory).ToList();

			var argumentsString = string.Empty;
			var list = new ProcessArguments(argumentsString);
			list.Add("a");
			list.AddWithValue("-t", GetDescription(Type));
			
			// If decryption yields an empty string, no -p switch is added.
			if (!string.IsNullOrEmpty(PrivatePassword))
			{
				var pw = PrivatePassword.Decrypt();
				if (!string.IsNullOrEmpty(pw))
					list.AddWithValue("-p", pw, QuoteType.AutoDouble, true);
			}
			
			// 7z gets its own level plus explicit solid and multithread switches and an optional
			// -sfx. Tar gets no -mx, and Zip gets CompressionLevel.
			if (Type == ArchiveType.SevenZ)
			{
				list.AddWithValue("-mx", ((int)SZCompressionLevel).ToString());
				list.Add(SolidMode ? "-ms=on" : "-ms=off");
				list.Add(MultithreadedMode ? "-mmt=on": "-mmt=off");
				if (CreateSFX)
					list.Add("-sfx");
			}
			else if (Type != ArchiveType.Tar)
				list.AddWithValue("-mx", ((int)CompressionLevel).ToString());
			
			list.Add(expandedArchiveFile, QuoteType.AutoDouble);

			_tempListFilePath = Path.GetTempFileName();
			
			// Process.Start does not allow redirecting Input in conjunction
			// with UseShellExecute. We'll have to use mode that doesn't use ShellExecute
			// and pass a file listing the files to compress instead of piping the list via Input
			int expandedRootDirectoryLength = expandedRootDirectory.Length;
			// Adds a trailing separator so the substring also drops the separator. Example: root
			// "C:\src" (length 6) becomes "C:\src\" (length 7), so "C:\src\a b\x.txt" turns into
			// "a b\x.txt" and is then quoted because it contains a space.
			if (!expandedRootDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) && !expandedRootDirectory.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				expandedRootDirectory = expandedRootDirectory + Path.DirectorySeparatorChar;
				expandedRootDirectoryLength++;
			}
			// Writes one entry per matched path in UTF-8, overwriting the empty file that
			// GetTempFileName created.
			using (TextWriter writer = new StreamWriter(_tempListFilePath, append: false, encoding: System.Text.Encoding.UTF8))
			{
				foreach (var path in _matchingFilePaths)
				{
					string str = path.Substring(expandedRootDirectoryLength);

					if (str.Contains(" "))
						str = "\"" + str + "\"";

					writer.WriteLine(str);
				}
			}
			// Passes the list as @path, wrapping the path in double quotes when it contains a
			// space.
			var includeList = string.Format(_tempListFilePath.Contains(" ") ? "@\"{0}\"" : "@{0}", _tempListFilePath);
			list.Add(includeList);
			
			// Detailed adds -bb1 and Debug adds -bb2.
			if (OutputVerbosity != VerbosityLevels.Minimal)
				list.Add($"-bb{(int)OutputVerbosity}");
			
			return list;
		}
		
		/// <summary>
		/// Returns the DescriptionAttribute text of the enum member if it has one, otherwise the
		/// member name; e.g. ArchiveType.Zip gives "Zip".
		/// </summary>
		private string GetDescription(Enum en)
		{
			var memberInfos = en.GetType().GetMember(en.ToString());

			if (memberInfos != null && memberInfos.Length > 0)
			{
				var attrs = memberInfos[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

				if (attrs != null && attrs.Length > 0)
					return ((DescriptionAttribute)attrs[0]).Description;
			}

			return en.ToString();
		}
		
		/// <summary>
		/// Matches collector names that are exactly "7-Zip" or that start with "7-Zip.".
		/// </summary>
		public override string PropertyCollectorPattern => @"^7-Zip(?:\.|$)";

        /// <summary>
        /// Defines one default collector that searches both Program Files folders and PATH for
        /// 7z.exe on the agent and stores what it finds under the property name "Path".
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {

            return new[] { new PropertyCollectorDefinition(
                    new Guid("{3D1A9BF8-CA5D-4389-89C4-90D39D3BA0C3}"),
                    "7-Zip",
                    "Default property collector for 7-Zip.",
                    new PathFinderPlugIn
                    {
                        Executable = "7z.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PROGRAMFILES%\\7-Zip\\", "%PROGRAMFILES(x86)%\\7-Zip\\", "%PATH%" }
                    }, PropertyCollectorRunOn.Agent) };
        }
        
        /// <summary>
        /// For "Password", compared case-insensitively, hands out the encrypted value, never the
        /// plaintext.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
		{
			if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
			{
				value = PrivatePassword;
				return true;
			}
			return base.GetEncryptedPropertyValue(propertyName, out value);
		}

		/// <summary>
		/// The sentinel string is rejected with false and leaves PrivatePassword unchanged; any
		/// other value is encrypted and stored.
		/// </summary>
		public override bool SetProtectedPropertyValue(string propertyName, string value)
		{
			if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
			{
				if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
					return false;
				PrivatePassword = value.Encrypt();
				return true;
			}
			return base.SetProtectedPropertyValue(propertyName, value);
		}

		/// <summary>
		/// Restores the plaintext from the encrypted copy; a null PrivatePassword leaves _password
		/// null.
		/// </summary>
		public override void SetProtectedProperties()
		{
			_password = PrivatePassword?.TryDecrypt();
		}

		public override void UpdatePrivateProperties()
		{
			// Re-encrypts only a real plaintext value, skipping null, the mask and the sentinel,
			// so those never replace the stored password.
			if (_password != null && _password != "**********" && _password != "_ʘʘ_(Not Copied)_ʘʘ_")
				PrivatePassword = _password.Encrypt();
		}

		/// <summary>
		/// After loading, a plaintext password set through the Password member is encrypted into
		/// PrivatePassword, while a serialized mask is skipped.
		/// </summary>
		public override void OnDeserialized()
		{
			UpdatePrivateProperties();
		}

		#region IDisposable Pattern
		/// <summary>
		/// Disposes managed and unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes managed and unmanaged resources.
		/// </summary>
		/// <param name="disposing">true to dispose both managed and unmanaged resources;
		/// false to dispose only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Only the file matcher is released here; the temporary list file is left to
			// OnInterpretResult.
			if (disposing)
			{
				_fileMatcher?.Dispose();
			}
		}
		#endregion

		/// <summary>
		/// Requires a non-blank archive file and root directory and checks each as a path
		/// expression. FilePatterns is iterated directly, and blank pattern lines are skipped
		/// before the expression check.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			if (string.IsNullOrWhiteSpace(ArchiveFile))
				throw new ValidationException("Archive File is required");
			if (string.IsNullOrWhiteSpace(RootDirectory))
				throw new ValidationException("Root Directory is required");

			ExpressionUtils.ValidateExpressionPathField(ArchiveFile, "Archive File", false, false);
			ExpressionUtils.ValidateExpressionPathField(RootDirectory, "Root Directory", false, true);

			foreach(var filePattern in FilePatterns)
				if (!string.IsNullOrWhiteSpace(filePattern))
					ExpressionUtils.ValidateExpressionPathField(filePattern, "File Names / Patterns", true, false);

			return base.Validate(context);
		}
    }
}

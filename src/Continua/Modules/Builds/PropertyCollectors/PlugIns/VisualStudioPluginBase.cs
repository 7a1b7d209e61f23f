/*
 * Finds a Visual Studio tool executable and reports its full path as one "Path" property; derived
 * classes supply the file name, version key and sub folders. GetPropertyValues tries the user's
 * extra search paths first, then the InstallDir registry value for the version, then Program Files
 * folder layouts, and finally a per-release environment variable, stopping at the first hit.
 * RegistryKey, RegistryKeyFull, RegistryKeyAbbreviated and VersionNumber all derive from
 * VersionKey, so an empty key yields no property. File-system candidates pass through
 * CheckPathForExecutable, which returns a path only when both the folder and the executable inside
 * it exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Common.Expressions;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	[Serializable]
	public abstract class VisualStudioPluginBase : PropertyCollectorPlugIn
	{
		/// <summary>
		/// These are the registry roots for Visual Studio keys. The Wow6432Node form is picked in a
		/// 64-bit process because that process sees the native registry view, where 32-bit
		/// registrations live under Wow6432Node.
		/// </summary>
		private const string _baseRegPathx86 = @"SOFTWARE\Microsoft\VisualStudio\";
		private const string _baseRegPathx64 = @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\";
		/// <summary>
		/// This is the folder layout before VS2017, filled with the version number; for example
		/// "14.0" gives Microsoft Visual Studio 14.0\Common7\IDE\.
		/// </summary>
		private const string _visualStudioPathFormat = @"Microsoft Visual Studio {0}\Common7\IDE\";
		/// <summary>
		/// At least one of these Setup subkeys must exist before the registry InstallDir is used
		/// for VS2008 and later.
		/// </summary>
		private readonly string[] keyNames = {"VB", "VC", "VC#", "F#"};
		/// <summary>
		/// Editions are probed in this order, so an Enterprise install wins over Professional, and
		/// so on down the list, when several exist.
		/// </summary>
		private readonly string[] _editionPaths = {"Enterprise", "Professional", "Community", "BuildTools", "TestAgent", "Preview", "Insiders"};
		/// <summary>
		/// This is the folder layout from VS2017 on: {0} is the release folder, {1} the edition and
		/// {2} a sub folder under Common7\IDE.
		/// </summary>
		private const string _visualStudioPathFormat2 = @"Microsoft Visual Studio\{0}\{1}\Common7\IDE\{2}";
		/// <summary>
		/// Registry.GetValue needs the full hive name; the abbreviated form is only used in the
		/// Description text.
		/// </summary>
		private const string _hklm = @"HKEY_LOCAL_MACHINE\";
		private const string _hklmAbbreviated = @"HKLM\";
		private const string _registryValueName = "InstallDir";

		/// <summary>
		/// When true, InstallDir is read straight from the registry without the Setup subkey check,
		/// and VersionNumber keeps only the first character of VersionKey.
		/// </summary>
		protected abstract bool PreVs2008 { get; }

		/// <summary>Gets the name of the version.</summary>
		/// <value>The name of the version.</value>
		protected abstract string VersionName { get; }

		/// <summary>Gets the version key.</summary>
		/// <value>The version key.</value>
		protected abstract string VersionKey { get; }

		/// <summary>Gets the name of the executable file.</summary>
		/// <value>The name of the executable file.</value>
		protected abstract string ExecutableFileName { get; }

		/// <summary>Gets the descriptor for the property collector.</summary>
		/// <param name="namespace">The namespace.</param>
		/// <returns>IHierarchicalDescriptor.</returns>
		public abstract override IHierarchicalDescriptor GetDescriptor(string @namespace);

		/// <summary>
		/// Each line is one entry; CheckAdditionalSearchPaths also splits an entry on semicolons
		/// after expanding environment variables.
		/// </summary>
		[PlugInProperty("Path", "Extra Search Paths", Description = "Additional (non-default) paths to search for the Visual Studio installation",
				MaxLength = 10240, Type = PlugInPropertyType.Memo, Order = 100,
				HoverInformation = "One path per line. Note that environment variables e.g. %HOME% can be used and will be expanded.")]
		public string[] ExtraSearchPaths { get; set; }

		/// <summary>Gets the names of the available properties.</summary>
		public override IEnumerable<string> GetPropertyNames()
		{
			// This matches the single property that GetPropertyValues adds.
			return new[] { "Path" };
		}

		/// <summary>Gets the properties.</summary>
		/// <param name="namespace">The namespace.</param>
		/// <returns>IList&lt;PropertyInfo&gt;.</returns>
		public override IList<PropertyInfo> GetPropertyValues(string @namespace)
		{
			var properties = new List<PropertyInfo>();

			string registryKey = RegistryKey;
			string registryKeyFull = RegistryKeyFull;

			// With no version key there is no registry location and no version number, so nothing
			// can be looked up and an empty list is returned.
			if (string.IsNullOrEmpty(registryKey) || string.IsNullOrEmpty(registryKeyFull))
				return properties;

			// User-supplied paths take priority; a hit here skips the registry and Program Files
			// search entirely.
			string path = CheckAdditionalSearchPaths(@namespace);

			if (string.IsNullOrWhiteSpace(path))
			{
				if (PreVs2008)
				{
					path = Microsoft.Win32.Registry.GetValue(registryKeyFull, _registryValueName, null) as string;
				}
				else
				{
					Microsoft.Win32.RegistryKey lm = Microsoft.Win32.Registry.LocalMachine;

					// The children of the Setup subkey are checked for a language component such
					// as VC# before InstallDir is used.
					Microsoft.Win32.RegistryKey keyVisialStudioSetup = lm.OpenSubKey(registryKey + @"\Setup");

					if (keyVisialStudioSetup != null)
					{
						string[] subKeyNames = keyVisialStudioSetup.GetSubKeyNames();
						// The subkey names are copied into an array first, so the key can be
						// closed before the InstallDir lookup.
						keyVisialStudioSetup.Close();

						string keyName = subKeyNames.FirstOrDefault(sk => keyNames.Contains(sk));
						if (keyName != null)
						{
							path = Microsoft.Win32.Registry.GetValue(registryKeyFull, _registryValueName, null) as string;
						}
					}

					lm.Close();
				}

				if (string.IsNullOrWhiteSpace(path))
				{
					path = CheckForVisualStudioExecutablePath();
				}
				else
				{
					// InstallDir is a folder, so the executable name is appended to it; a failure
					// to combine the two is logged and treated as not found.
					try
					{
						if (path != null)
						{
							path = Path.Combine(path, ExecutableFileName);
						}
					}
					catch (Exception e)
					{
						Log.Write.Debug("Visual Studio PlugIn", "An error occurred while combining path '{0}' and executable file name '{1}'. Details: {2}", path, ExecutableFileName, e.ToDetailedString());
						path = null;
					}

					// If the registry folder lacks the executable, the search falls back to
					// Program Files and the environment variable.
					if (path == null || !File.Exists(path))
					{
						path = CheckForVisualStudioExecutablePath();
					}
				}

				if (string.IsNullOrWhiteSpace(path))
				{
					Log.Write.Debug("Visual Studio PlugIn", "No installation path found for namespace '{0}'", @namespace);
					return properties;
				}
			}

			Log.Write.Debug("Visual Studio PlugIn", "Installation path for namespace '{0}' is '{1}'", @namespace, path);

			// The property holds the full executable path, whichever source found it.
			properties.Add(new PropertyInfo(@namespace, "Path", path, ElementType.Text));

			return properties;
		}

		/// <summary>
		/// When true, VersionNumber is null, which makes CheckForVisualStudioExecutablePath return
		/// null without searching.
		/// </summary>
		protected virtual bool PreVs2005 => false;

		/// <summary>Gets the registry key.</summary>
		/// <value>The registry key.</value>
		protected string RegistryKey
		{
			get
			{
				if (string.IsNullOrEmpty(VersionKey))
					return null;

				// For example, VersionKey "16.0" in a 64-bit process gives
				// SOFTWARE\Wow6432Node\Microsoft\VisualStudio\16.0, and RegistryKeyFull then adds
				// the HKEY_LOCAL_MACHINE\ prefix.
				string regBase = (Environment.Is64BitProcess) ? _baseRegPathx64 : _baseRegPathx86;
				return regBase + VersionKey;
			}
		}

		/// <summary>Gets the registry key full path.</summary>
		/// <value>The registry key full.</value>
		protected string RegistryKeyFull
		{
			get
			{
				if (string.IsNullOrEmpty(RegistryKey))
					return null;
				return _hklm + RegistryKey;
			}
		}

		/// <summary>Gets the registry key abbreviated path.</summary>
		/// <value>The registry key abbreviated.</value>
		protected string RegistryKeyAbbreviated
		{
			get
			{
				if (string.IsNullOrEmpty(RegistryKey))
					return null;
				return _hklmAbbreviated + RegistryKey;
			}
		}

		/// <summary>Gets the version number.</summary>
		/// <value>The version number.</value>
		protected string VersionNumber
		{
			get
			{
				if (PreVs2005)
					return null;
				string versionKey = VersionKey;
				// For older versions only the first character is kept, so "8.0" becomes "8", which
				// then fills the pre-2017 folder format.
				return PreVs2008 ? versionKey.Substring(0, 1) : versionKey;
			}
		}

		/// <summary>Gets the sub folders.</summary>
		/// <value>The subolders.</value>
		protected virtual string SubFolders => string.Empty;

		/// <summary>Gets a brief description of this plug-in.  This description may be displayed
		/// to environment managers to help them find and select the correct plug-ins for
		/// their tasks.</summary>
		public override string Description => "Finds the path to executable '" + ExecutableFileName + "' for " +
		                                        VersionName + " in the registry key '" + RegistryKeyAbbreviated + "' or checks the path '" + ExecutablePathForDisplay + "'";

		protected string ExecutablePathForDisplay
		{
			get
			{
				// This builds display text for Description, not a real path: the parenthesised
				// alternations list the editions and sub folders that the search tries. A null or
				// unparseable VersionNumber, or a version below 15, falls through to the old
				// layout.
				string firstPart = Environment.Is64BitOperatingSystem ? @"%PROGRAMFILES(x86)%\" : @"%PROGRAMFILES%\";
				string firstPart2 = @"%PROGRAMFILES%\";
				string pathStub;

				bool success = decimal.TryParse(VersionNumber, NumberStyles.Number, CultureInfo.InvariantCulture, out var ver);
				// Version 18 and above shows the integer version as the release folder, so 18.0
				// gives 18, adds Insiders to the editions, and uses the native Program Files
				// folder.
				if (success && ver > 17)
				{
					var version = ((int) ver).ToString();
					pathStub = firstPart2 + string.Format(_visualStudioPathFormat2, version, "(Enterprise|Professional|Community|BuildTools|TestAgent|Preview|Insiders)", @"(" + SubFolders + @")");
				}
				else if (success && ver > 16)
				{
					// Version 17.x is named by release year, so 17.0 gives 2022, still under the
					// native Program Files folder.
					string version = GetVSReleaseFromVer(ver);

					pathStub = firstPart2 + string.Format(_visualStudioPathFormat2, version, "(Enterprise|Professional|Community|BuildTools|TestAgent|Preview)", @"(" + SubFolders + @")");
				}
				else if (success && ver >= 15)
				{
					string version = GetVSReleaseFromVer(ver);

					// Versions 15.x and 16.x use the x86 Program Files folder on a 64-bit OS; for
					// example 16.0 shows Microsoft Visual Studio\2019\(editions)\Common7\IDE\.
					pathStub = firstPart + string.Format(_visualStudioPathFormat2, version, "(Enterprise|Professional|Community|BuildTools|TestAgent|Preview)", @"(" + SubFolders + @")");
				}
				else
					pathStub = firstPart + string.Format(_visualStudioPathFormat, VersionNumber);

				return pathStub;
			}
		}

		private string GetVSReleaseFromVer(decimal ver)
		{
			// The version is rounded to the nearest integer first, so 16.0 maps to 2019. A version
			// with no case gives an empty string, which CheckForVisualStudioExecutablePath treats
			// as unsupported.
			var verNum = (int) Decimal.Round(ver);
			switch (verNum)
			{
				case 18:
					return "2026";
				case 17:
					return "2022";
				case 16:
					return "2019";
				case 15:
					return "2017";
				default:
					return string.Empty;
			}
		}

		/// <summary>Searches for the file using extra specified search paths.</summary>
		/// <returns>System.String.</returns>
		private string CheckAdditionalSearchPaths(string @namespace)
		{
			// With no entries this returns an empty string, and after trying every entry without a
			// hit it returns null; GetPropertyValues treats both as not found.
			if (ExtraSearchPaths == null)
				return string.Empty;

			foreach (string asp in ExtraSearchPaths)
			{
				string[] paths = EnvironmentVariableUtilities.ExpandEnvironmentVariables(asp).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

				foreach (string pth in paths)
				{
					// Whitespace and surrounding quotes are stripped, so a quoted entry is probed
					// without its quotes.
					string path = pth.Trim().RemoveQuotes();

					// Invalid characters only raise a warning; the path is still probed, and
					// CheckPathForExecutable catches any exception that results.
					if (PathUtilities.CheckForInvalidPathChars(path, false))
					{
						Log.Write.Warning("Path Finder Plugin", "The search path '{0}' (expanded to '{1}') for property collector namespace '{2}' contains invalid path characters.", asp, path, @namespace);
					}

					string validPath = CheckPathForExecutable(path);

					if (!string.IsNullOrWhiteSpace(validPath))
						return validPath;
				}
			}

			return null;
		}

		private string GetEnvironmentVarName(decimal version)
		{
			// The version is cast rather than rounded, so 16.9 would give VisualStudio2019Path;
			// only versions 15 to 18 have a variable name.
			var verNum = (int) version;
			switch (verNum)
			{
				case 18:
					return "VisualStudio2026Path";
				case 17:
					return "VisualStudio2022Path";
				case 16:
					return "VisualStudio2019Path";
				case 15:
					return "VisualStudio2017Path";
				default:
					return string.Empty;
			}
		}

		/// <summary>Checks for visual studio executable path.</summary>
		/// <returns>System.String.</returns>
		protected string CheckForVisualStudioExecutablePath()
		{
			// On a 64-bit OS the x86 Program Files folder is the default; versions above 16
			// override this further down.
			Environment.SpecialFolder specialFolder = Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles;

			string programFilesFolderPath = Environment.GetFolderPath(specialFolder);

			try
			{
				if (VersionNumber == null)
					return null;

				string pathStub;

				var success = decimal.TryParse(VersionNumber, NumberStyles.Number, CultureInfo.InvariantCulture, out var ver);

				if (!success)
				{
					Log.Write.Debug("Visual Studio PlugIn", "Could not parse version number '{0}' as a decimal", VersionNumber);
					return null;
				}

				// Below version 15 only the old single-folder layout is checked, and the
				// environment variable fallback is never reached.
				if (ver < 15)
				{
					pathStub = string.Format(_visualStudioPathFormat, VersionNumber);
					string path = Path.Combine(programFilesFolderPath, pathStub);
					return CheckPathForExecutable(path);
				}

				// Above version 16 the native Program Files folder is searched first, with the
				// default folder as a second pass below.
				if (ver > 16)
				{
					programFilesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				}

				// Up to version 17 the folder is the release year, so 17.0 gives 2022; above that
				// the integer version is used, so 18.0 gives 18.
				string vsRelease = ver <= 17 ? GetVSReleaseFromVer(ver) : ((int) ver).ToString();

				if (!string.IsNullOrEmpty(vsRelease))
				{
					// The base SubFolders is empty, which gives a single empty entry, so the IDE
					// folder itself is probed; a value such as VSTest's splits on | into several
					// candidates.
					string[] subFoldersArray = SubFolders?.Split('|') ?? new[] { string.Empty };

					// Editions form the outer loop, so every sub folder of Enterprise is tried
					// before any of Professional.
					foreach (var editionPath in _editionPaths)
					{
						foreach (string subFolder in subFoldersArray)
						{
							string path = Path.Combine(programFilesFolderPath, string.Format(_visualStudioPathFormat2, vsRelease, editionPath, subFolder));
							string executablePath = CheckPathForExecutable(path);
							if (!string.IsNullOrWhiteSpace(executablePath))
							{
								return executablePath;
							}
						}
					}

					// This second pass goes over the default folder chosen at the start, which is
					// x86 Program Files on a 64-bit OS.
					if (ver > 16)
					{
						programFilesFolderPath = Environment.GetFolderPath(specialFolder);
						foreach (var editionPath in _editionPaths)
						{
							foreach (string subFolder in subFoldersArray)
							{
								string path = Path.Combine(programFilesFolderPath, string.Format(_visualStudioPathFormat2, vsRelease, editionPath, subFolder));
								string executablePath = CheckPathForExecutable(path);
								if (!string.IsNullOrWhiteSpace(executablePath))
								{
									return executablePath;
								}
							}
						}
					}
				}
				else
				{
					Log.Write.Debug("Visual Studio PlugIn", "The version number '{0}' parsed as an '{1}' which is an unsupported version number", VersionNumber, ver);
				}

				// If we get here then the information was not found in the programm files folder, look in the well-known environment variables
				string environmentVariableName = GetEnvironmentVarName(ver);

				// This is reached when the folder search fails. The variable's value is probed
				// directly for the executable, with no Common7\IDE suffix added.
				if (string.IsNullOrEmpty(environmentVariableName))
					return null;
				var value = Environment.GetEnvironmentVariable(environmentVariableName);

				if (string.IsNullOrWhiteSpace(value))
					return null;
				return CheckPathForExecutable(value);
			}
			catch (Exception e)
			{
				// Any exception during the search is logged and becomes a not-found null.
				Log.Write.Debug("Visual Studio PlugIn", "An error occurred while looking for Visual Studio {0} path under program files folder at '{1}'. Details: {2}", VersionNumber, programFilesFolderPath, e.ToDetailedString());
			}

			return null;
		}

		/// <summary>Checks the path for executable.</summary>
		/// <returns>System.String.</returns>
		private string CheckPathForExecutable(string path)
		{
			try
			{
				// The directory and the file are checked separately so that the debug log says
				// which one is missing.
				if (!Directory.Exists(path))
				{
					Log.Write.Debug("Visual Studio PlugIn", "The directory '{0}' for Visual Studio '{1}' does not exist", path, VersionNumber);
					return null;
				}

				string executablePath = Path.Combine(path, ExecutableFileName);

				if (!File.Exists(executablePath))
				{
					Log.Write.Debug("Visual Studio PlugIn", "The file '{0}' for Visual Studio '{1}' does not exist", executablePath, VersionNumber);
					return null;
				}

				Log.Write.Debug("Visual Studio PlugIn", "The file '{0}' for Visual Studio '{1}' exists", executablePath, VersionNumber);
				return executablePath;
			}
			catch (Exception e)
			{
				// Exceptions from the checks are logged and reported as null, so one bad candidate
				// does not stop the callers' search.
				Log.Write.Debug("Visual Studio PlugIn", "An error occurred while looking for Visual Studio {0} path '{1}' and executable file '{2}'. Details: {3}", VersionNumber, path, ExecutableFileName, e.ToDetailedString());
			}

			return null;
		}
	}
}

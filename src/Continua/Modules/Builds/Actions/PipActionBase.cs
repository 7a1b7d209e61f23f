/*
 * Builds the pip command line for a build step from user-configured settings and checks those
 * settings before a run. The serialized properties hold the choices. GetExecutablePath and
 * GetWorkingDirectory decide where pip runs. AddGlobalCommandLineArguments expands each setting
 * through the stepping context and appends the matching pip switch only when the expanded value is
 * non-blank or the option differs from its default. Text values are expanded with a mask so that
 * each switch carries a masked form next to its real value. Validate checks path and URL fields
 * before deferring to the base class. GetDefaultCollectors and PropertyCollectorPattern supply the
 * property collector that locates the pip executable.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Each setting below is a DataMember, so it is serialized with the action. Its PlugInProperty
	/// attribute places it on a tab and in a group, and gives its order and input type in the
	/// settings editor. Memo-type settings are held as string arrays, one entry per line.
	/// </summary>
	[DataContract()]
	public class PipActionBase : BuildExecuteAction
	{
		// Settings.
		[DataMember, PlugInProperty("Settings", "Working Folder", Order = 1, Type = PlugInPropertyType.Text, Expandable = true, Description = "The working directory for the pip command line. Leave blank to default to the workspace folder.")]
		public string WorkingFolder { get; set; }
		/// <summary>
		/// Each non-blank line becomes its own -r switch, trimmed, in the order given. Blank lines
		/// are skipped both here and in Validate.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Requirements File(s)", PlaceHolderText = "requirementsfile.txt\nrequirementsfile2.txt", Order = 3, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, Description = "Install packages from the given requirements files. One file path per line. [--requirement]")]
		public string[] RequirementsFiles { get; set; }
		/// <summary>
		/// Each non-blank line becomes its own -c switch, trimmed, appended after all the
		/// requirements files.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Constraints File(s)", PlaceHolderText = "constraintsfile.txt", Order = 5, Expandable = true, Group = "Settings", Size = 2, Type = PlugInPropertyType.Memo, Description = "Constrain versions using the given constraints files. One file path per line. [--constraint]")]
		public string[] ConstraintsFiles { get; set; }
		/// <summary>
		/// When true, GetExecutablePath first tries Scripts\pip.exe under the folder named by the
		/// VIRTUAL_ENV variable. If that yields nothing, it falls back to the base lookup.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Use command line executable in virtual environment scripts folder if it exists.", Default = "True", Order = 9, Type = PlugInPropertyType.Boolean)]
		public bool UseExecutableInVirtualEnvironment { get; set; }

		// Connection.
		[DataMember, PlugInProperty("Settings", "Proxy", Group = "Connection", PlaceHolderText = "[user:passwd@]proxy.server:port", Order = 1, Expandable = true, Type = PlugInPropertyType.Text, Description = "Specify a proxy in the form [user:passwd@]proxy.server:port. It is recommended to use a password type variable to store the password. [--proxy]")]
		public string Proxy { get; set; }
		[DataMember, PlugInProperty("Settings", "Trusted Host", Group = "Connection", PlaceHolderText = "pypi.org", Order = 1, Expandable = true, Type = PlugInPropertyType.Text, Description = "Mark this host as trusted even if it does not have valid or any HTTPS. [--trusted-host]")]
		public string TrustedHost { get; set; }
		[DataMember, PlugInProperty("Settings", "CA Certificate", Group = "Connection", PlaceHolderText = "ca.pem", Order = 3, Expandable = true, Type = PlugInPropertyType.Text, Description = "Path to the alternate CA bundle. [--cert]")]
		public string Cert { get; set; }
		[DataMember, PlugInProperty("Settings", "Client Certificate", Group = "Connection", PlaceHolderText = "cert.pem", Order = 4, Expandable = true, Type = PlugInPropertyType.Text, Description = "Path to the SSL client certificate. A single file containing the private key and the certificate in PEM format. [--client-cert]")]
		public string ClientCert { get; set; }
		/// <summary>
		/// Held as a string; --timeout is emitted only when the text parses as an integer greater
		/// than zero. With "0", blank or non-numeric text the switch is left out, so pip's own
		/// default applies.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Timeout", Group = "Connection", Default = "0", Order = 5, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Description = "Set the socket timeout in seconds. Leave zero to default to 15 seconds. [--timeout]")]
		public string Timeout { get; set; }
		/// <summary>
		/// Same rule as Timeout: only a parsed value above zero adds --retries. For example, "3"
		/// gives --retries 3, while "0" adds nothing.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Retries", Group = "Connection", Default = "0", Order = 6, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Description = "Maximum number of retries each connection should attempt. Leave zero to default to 5 times. [--retries]")]
		public string Retries { get; set; }

		// Settings.
		[DataMember, PlugInProperty("Settings", "Non-Binary Packages", Group = "Settings", Default = nameof(PipBinaryOption.Default), Order = 1, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Specify any packages for which binary packages should not be used. [--no-binary]")]
		public PipBinaryOption NoBinary { get; set; }

		/// <summary>
		/// Read only when NoBinary is CustomList, which is also the only time the field is shown.
		/// The non-blank names are joined with commas into a single --no-binary value.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Non-Binary Package Names", Group = "Settings", PlaceHolderText = "MyPackage", Order = 2, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, Description = "The names of the non-binary packages. One per line.")]
		[VisibilityRule(nameof(NoBinary), PlugInRuleOperator.EqualTo, nameof(PipBinaryOption.CustomList))]
		public string[] NoBinaryNames { get; set; }

		/// <summary>
		/// Handled like NoBinary but emits --only-binary. All maps to :all:, None to :none:,
		/// CustomList to the names list, and Default emits nothing.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Binary Only Packages", Group = "Settings", Default = nameof(PipBinaryOption.Default), Order = 3, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Specify any packages for which only binary packages should not be used. [--only-binary]")]
		public PipBinaryOption OnlyBinary { get; set; }
		/// <summary>
		/// Read only when OnlyBinary is CustomList. Names are comma-joined into one --only-binary
		/// value.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Binary Only Package Names", Group = "Settings", PlaceHolderText = "MyPackage", Order = 4, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, Description = "The names of the binary only packages. One per line.")]
		[VisibilityRule(nameof(OnlyBinary), PlugInRuleOperator.EqualTo, nameof(PipBinaryOption.CustomList))]
		public string[] OnlyBinaryNames { get; set; }
		[DataMember, PlugInProperty("Settings", "Prefer older binary packages over newer source packages. [--prefer-binary]", Order = 6, Type = PlugInPropertyType.Boolean, Group = "Settings")]
		public bool PreferBinary { get; set; }

		// Installation.
		[DataMember, PlugInProperty("Settings", "Build", Group = "Installation", HoverInformation = "Note that an initial build still takes place in a temporary directory. The location of temporary directories can be controlled by setting the TEMP environment variable appropriately. Also note that the build directories are not cleaned in case of failures.", PlaceHolderText = "MyPackage", Order = 3, Expandable = true, Type = PlugInPropertyType.Text, Description = "Directory to unpack packages into and build in. [--build]")]
		public string Build { get; set; }
		/// <summary>
		/// Default emits neither PEP 517 switch. UsePep517 adds --use-pep517, and
		/// ForceLegacyBehaviour adds --no-use-pep517.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Source Distribution", Group = "Installation", Default = nameof(PipPep517Option.Default), Order = 5, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Select whether to use PEP 517 for building source distributions or force legacy behaviour.<br/>[--use-pep517 | --no-use-pep517]")]
		public PipPep517Option Pep517Option { get; set; }
		[DataMember, PlugInProperty("Settings", "Don’t install package dependencies. [--no-deps]", Group = "Installation", Order = 7, Type = PlugInPropertyType.Boolean)]
		public bool NoDependencies { get; set; }
		[DataMember, PlugInProperty("Settings", "Disable isolation when building a modern source distribution. [--no-build-isolation]", Group = "Installation", Order = 8, Description = "Build dependencies specified by PEP 518 must already be installed if this option is used.", Type = PlugInPropertyType.Boolean)]
		public bool NoBuildIsolation { get; set; }
		[DataMember, PlugInProperty("Settings", "Don’t clean up build directories. [--no-clean]", Group = "Installation", Order = 9, Type = PlugInPropertyType.Boolean)]
		public bool NoClean { get; set; }

		// Package Index.
		[DataMember, PlugInProperty("Settings", "No index. [--no-index]", Group = "Package Index", Order = 1, Type = PlugInPropertyType.Boolean)]
		public bool NoIndex { get; set; }
		/// <summary>
		/// Shown only when NoIndex is false. This matches the argument builder, which reads
		/// IndexUrl and ExtraIndexUrls only in that case.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Index URL", Group = "Package Index", PlaceHolderText = "https://pypi.org/simple", Order = 2, Expandable = true, Type = PlugInPropertyType.Text, Description = "Base URL of Python Package Index. Default is https://pypi.org/simple. This should point to a repository compliant with PEP 503 (the simple repository API) or a local directory laid out in the same format. [--index-url]")]
		[VisibilityRule(nameof(NoIndex), PlugInRuleOperator.EqualTo, "false")]
		public string IndexUrl { get; set; }
		/// <summary>
		/// Each non-blank line becomes a separate --extra-index-url switch.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Extra Index URLs", Group = "Package Index", PlaceHolderText = "https://pypi.org/simple", Order = 3, Expandable = true, Type = PlugInPropertyType.Memo, Description = "Extra URLs of package indexes to use in addition to --index-url. Should follow the same rules as --index-url. One per line.<br/>[--extra-index-url]")]
		[VisibilityRule(nameof(NoIndex), PlugInRuleOperator.EqualTo, "false")]
		public string[] ExtraIndexUrls { get; set; }
		/// <summary>
		/// Shown only when NoIndex is true. Find links are emitted only alongside --no-index.
		/// </summary>
		[DataMember, PlugInProperty("Settings", "Find Links", Group = "Package Index", PlaceHolderText = "https://pypi.org/simple", Order = 2, Expandable = true, Type = PlugInPropertyType.Memo, Description = "If a URL or path to a HTML file is specified, then it is parsed for links to archives. If a local path or file:// URL that’s a directory is specified, then the directory listing will be searched for archives. One per line. [--find-links]")]
		[VisibilityRule(nameof(NoIndex), PlugInRuleOperator.EqualTo, "true")]
		public string[] FindLinks { get; set; }

		// Extra Arguments.
		[DataMember, PlugInProperty("Settings", "Global Options", Group = "Extra Arguments", Order = 1, Size = 6, Expandable = true, Type = PlugInPropertyType.Memo, Description = "Extra global options to be supplied to the setup.py call before the install command. One per line. [--global-option]", PlaceHolderText = "--no-user-cfg")]
		public string[] GlobalOptions { get; set; }

		// Options.
		[DataMember, PlugInProperty("Options", "Verbosity", Group = "Options", Default = nameof(PipVerbosity.Normal), Order = 1, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Specifies the amount of information to display in the build log.")]
		public PipVerbosity Verbosity { get; set; }
		[DataMember, PlugInProperty("Options", "Log File", Group = "Options", PlaceHolderText = "Logfile.txt", Order = 2, Expandable = true, Type = PlugInPropertyType.Text, Description = "The path to a verbose appending log file. [--log]")]
		public string LogFile { get; set; }
		[DataMember, PlugInProperty("Options", "Disable the cache. [--no-cache-dir]", Group = "Options", Order = 3, Type = PlugInPropertyType.Boolean)]
		public bool NoCache { get; set; }
		/// <summary>
		/// Ignored when NoCache is set, since --no-cache-dir is then added instead of --cache-dir.
		/// </summary>
		[DataMember, PlugInProperty("Options", "Cache Directory", Group = "Options", PlaceHolderText = "CacheDir", Order = 4, Expandable = true, Type = PlugInPropertyType.Text, Description = "The path to a directory to store the cache data. [--cache-dir]")]
		[VisibilityRule(nameof(NoCache), PlugInRuleOperator.EqualTo, "false")]
		public string CacheDir { get; set; }
		[DataMember, PlugInProperty("Options", "Run pip in an isolated mode, ignoring environment variables and user configuration. [--isolated]", Group = "Options", Order = 5, Type = PlugInPropertyType.Boolean)]
		public bool Isolated { get; set; }
		/// <summary>
		/// Converted to pip's single-letter --exists-action code in AddGlobalCommandLineArguments.
		/// Ignore is the default.
		/// </summary>
		[DataMember, PlugInProperty("Options", "Exists Action", Group = "Options", Default = nameof(PipExistsAction.Ignore), Order = 8, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), HoverInformation = "<dl>\r\n\t\t\t\t\t\t\t\t\t<dt>Switch</dt><dd>Only relevant to VCS checkout. Attempt to switch the checkout to the appropriate URL and / or revision.</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>Ignore</dt><dd>Skip current operation (e.g. don’t copy file, don’t create archive, don’t modify a checkout).</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>Wipe</dt><dd>Delete the file or VCS checkout before trying to create, download, or checkout a new one.</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>Backup</dt><dd>Rename the file or checkout to {name}{'.bak' * n}, where n is a number added to .bak extension such that the file doesn’t exist. So the most recent backup will be the one with the largest number after .bak.</dd>\r\n\t\t\t\t\t\t\t\t\t<dt>Abort</dt><dd>Abort pip and return non-zero exit status.</dd>\r\n\t\t\t\t\t\t\t\t</dl>", Description = "Specify what to do if path already exists. [--exists-action]")]
		public PipExistsAction PipExists { get; set; }

		/// <summary>
		/// Returns Scripts\pip.exe under the VIRTUAL_ENV folder only if the option is on, the
		/// variable is non-blank and the file exists. For example, with VIRTUAL_ENV set to C:\venv
		/// it returns C:\venv\Scripts\pip.exe if present. In every other case it returns the base
		/// implementation's path.
		/// </summary>
		protected override string GetExecutablePath(IBuildSteppingContext context)
		{
			// Check for the virtual env scripts folder.
			if (this.UseExecutableInVirtualEnvironment)
			{
				// Reads the variable from the current process environment only, so only a value
				// visible to the process running this step counts.
				string virtualEnvPath = System.Environment.GetEnvironmentVariable("VIRTUAL_ENV", System.EnvironmentVariableTarget.Process);

				if (!string.IsNullOrWhiteSpace(virtualEnvPath))
				{
					// Scripts is down a level in the path.
					string virtualEnvCommandLine = PathUtilities.Combine(virtualEnvPath, @"Scripts\pip.exe");

					// Make sure it's available.
					if (File.Exists(virtualEnvCommandLine))
					{
						// The file check keeps a stale or unrelated VIRTUAL_ENV value from
						// producing a path that does not exist.
						return virtualEnvCommandLine;
					}
				}
			}

			// Reached when the option is off, the variable is blank, or Scripts\pip.exe is
			// missing.
			return base.GetExecutablePath(context);
		}

		/// <summary>
		/// A blank WorkingFolder yields the workspace path. Otherwise the value is expanded and
		/// then anchored to the workspace.
		/// </summary>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			// Default to the Workspace.
			if (!string.IsNullOrWhiteSpace(WorkingFolder))
			{
				// Expansion comes first so that an expression resolving to a relative path is
				// still anchored. For example, "src" would be anchored to the workspace.
				string workingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
				workingFolder = context.AnchorPathToWorkspace(workingFolder);

				return workingFolder;
			}
			return context.GetWorkspacePath();
		}

		/// <summary>
		/// Appends the shared pip switches in a fixed sequence, and that sequence is their order on
		/// the command line. The sequence runs: global options, fixed output switches, exists
		/// action, connection, binary selection, build and install flags, index settings,
		/// verbosity, log, cache, isolation, then requirements and constraints files. Each text
		/// value is expanded with its mask, and blank results add nothing.
		/// </summary>
		protected virtual void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
		{
			// Extra Global Options.
			foreach (MaskedString globalOption in context.ExpandStringsWithMask(GlobalOptions, "Global Option"))
			{
				// Empty or whitespace-only lines after expansion are dropped, so blank memo lines
				// never produce an empty --global-option.
				if (!string.IsNullOrWhiteSpace(globalOption.Value))
				{
					// Uses "=" as the separator and double quotes. The masked form is passed next
					// to the real value.
					commandArgs.AddWithValue("--global-option", globalOption.Value, "=", QuoteType.Double, false, SecretType.None, globalOption.MaskedValue);
				}
			}
			// No Color.
			commandArgs.Add("--no-color");
			// Version Check.
			commandArgs.Add("--disable-pip-version-check");
			// Roll the progress bar.
			commandArgs.AddWithValue("--progress-bar", "off");
			// Default to ignore unless specified.
			var existsAction = "i";
			// Enum values not listed keep the preset "i", so any unmatched option still yields
			// --exists-action i.
			switch (this.PipExists)
			{
				case PipExistsAction.Abort:
					existsAction = "a";
					break;
				case PipExistsAction.Backup:
					existsAction = "b";
					break;
				case PipExistsAction.Ignore:
					existsAction = "i";
					break;
				case PipExistsAction.Switch:
					existsAction = "s";
					break;
				case PipExistsAction.Wipe:
					existsAction = "w";
					break;
			}
			commandArgs.AddWithValue("--exists-action", existsAction);
			// Proxy.
			var proxy = context.ExpandStringWithMask(this.Proxy, nameof(Proxy));
			// The proxy text can include credentials, so it is expanded with a mask. The real
			// value goes to pip while the masked form travels with it.
			if (!string.IsNullOrWhiteSpace(proxy.Value))
			{
				commandArgs.AddWithValue("--proxy", proxy.Value, QuoteType.Safe, true, maskedValue: proxy.MaskedValue);
			}
			// TrustedHost.
			var trustedHost = context.ExpandStringWithMask(this.TrustedHost, "Trusted Host");
			// Only a non-blank expanded host adds --trusted-host. A single host is supported.
			if (!string.IsNullOrWhiteSpace(trustedHost.Value))
			{
				commandArgs.AddWithValue("--trusted-host", trustedHost.Value, quote: QuoteType.Safe, maskedValue: trustedHost.MaskedValue);
			}
			// Cert.
			var cert = context.ExpandStringWithMask(this.Cert, nameof(Cert));
			// The CA bundle path is passed as given after expansion; it is not anchored to the
			// workspace here.
			if (!string.IsNullOrWhiteSpace(cert.Value))
			{
				commandArgs.AddWithValue("--cert", cert.Value, quote: QuoteType.Safe, maskedValue: cert.MaskedValue);
			}
			// ClientCert.
			var clientCert = context.ExpandStringWithMask(this.ClientCert, "Client Cert");
			// Same handling as the CA certificate, but for --client-cert.
			if (!string.IsNullOrWhiteSpace(clientCert.Value))
			{
				commandArgs.AddWithValue("--client-cert", clientCert.Value, quote: QuoteType.Safe, maskedValue: clientCert.MaskedValue);
			}
			// Timeout.
			int timeout;
			// TryParse fails on blank or non-numeric text, and "0" fails the second test, so both
			// leave pip's default in place.
			if (int.TryParse(this.Timeout, out timeout) && timeout > 0)
			{
				commandArgs.AddWithValue("--timeout", timeout.ToString());
			}
			// Retries.
			int retries;
			// Mirrors the timeout rule for --retries.
			if (int.TryParse(this.Retries, out retries) && retries > 0)
			{
				commandArgs.AddWithValue("--retries", retries.ToString());
			}
			// Binaries.
			if (this.NoBinary != PipBinaryOption.Default)
			{
				// Value and MaskedValue are built in parallel so the masked form lists the same
				// names. Example: names "a", "" and "b" give "a,b,", which is trimmed to
				// --no-binary=a,b.
				var binaries = new MaskedString { Value = string.Empty, MaskedValue = string.Empty };
				// All.
				if (this.NoBinary == PipBinaryOption.All)
				{
					binaries.Value = binaries.MaskedValue = ":all:";
				}
				// None.
				else if (this.NoBinary == PipBinaryOption.None)
				{
					binaries.Value = binaries.MaskedValue = ":none:";
				}
				// Custom.
				else
				{
					foreach (var name in context.ExpandStringsWithMask(NoBinaryNames, "Binary Package Names"))
					{
						if (!string.IsNullOrWhiteSpace(name.Value))
						{
							binaries.Value += $"{name.Value},";
							binaries.MaskedValue += $"{name.MaskedValue},";
						}
					}
				}

				// With CustomList and all names blank, the string stays empty and no --no-binary
				// switch is added.
				if (!string.IsNullOrWhiteSpace(binaries.Value))
				{
					commandArgs.AddWithValue("--no-binary", binaries.Value.TrimEnd(','), separator: "=", quote: QuoteType.Safe, maskedValue: binaries.MaskedValue.TrimEnd(','));
				}
			}
			// Only Binaries.
			if (this.OnlyBinary != PipBinaryOption.Default)
			{
				// Same construction as the --no-binary list, using OnlyBinaryNames.
				var binaries = new MaskedString { Value = string.Empty, MaskedValue = string.Empty };
				// All.
				if (this.OnlyBinary == PipBinaryOption.All)
				{
					binaries.Value = binaries.MaskedValue = ":all:";
				}
				// None.
				else if (this.OnlyBinary == PipBinaryOption.None)
				{
					binaries.Value = binaries.MaskedValue = ":none:";
				}
				// Custom.
				else
				{
					foreach (var name in context.ExpandStringsWithMask(OnlyBinaryNames, "Binary Package Names"))
					{
						if (!string.IsNullOrWhiteSpace(name.Value))
						{
							binaries.Value += $"{name.Value},";
							binaries.MaskedValue += $"{name.MaskedValue},";
						}
					}
				}

				// No --only-binary switch when the custom list expanded to nothing.
				if (!string.IsNullOrWhiteSpace(binaries.Value))
				{
					commandArgs.AddWithValue("--only-binary", binaries.Value.TrimEnd(','), separator: "=", quote: QuoteType.Safe, maskedValue: binaries.MaskedValue.TrimEnd(','));
				}
			}
			// Prefer older binaries.
			if (this.PreferBinary)
			{
				commandArgs.Add("--prefer-binary");
			}
			// Build.
			var build = context.ExpandStringWithMask(this.Build, nameof(Build));
			if (!string.IsNullOrWhiteSpace(build.Value))
			{
				// -b is the short form of --build.
				commandArgs.AddWithValue("-b", build.Value, quote: QuoteType.Safe, maskedValue: build.MaskedValue);
			}
			// PEP517.
			if (this.Pep517Option == PipPep517Option.UsePep517)
			{
				// Default adds neither switch.
				commandArgs.Add("--use-pep517");
			}
			else if (this.Pep517Option == PipPep517Option.ForceLegacyBehaviour)
			{
				commandArgs.Add("--no-use-pep517");
			}
			// No Deps.
			if (this.NoDependencies)
			{
				commandArgs.Add("--no-deps");
			}
			// No Clean.
			if (this.NoClean)
			{
				commandArgs.Add("--no-clean");
			}
			// No Build Isolation.
			if (this.NoBuildIsolation)
			{
				commandArgs.Add("--no-build-isolation");
			}
			
			// Indexes.
			if (this.NoIndex)
			{
				// With NoIndex set, IndexUrl and ExtraIndexUrls are ignored entirely. Only
				// --find-links entries are added after --no-index.
				commandArgs.Add("--no-index");
				// No index and find links.
				var findLinks = context.ExpandStringsWithMask(this.FindLinks, "Find Links");
				// The expanded collection is null-checked before it is iterated.
				if (findLinks != null)
				{
					foreach (var indexUrl in findLinks)
					{
						if (!string.IsNullOrWhiteSpace(indexUrl.Value))
						{
							commandArgs.AddWithValue("--find-links", indexUrl.Value, quote: QuoteType.Safe, maskedValue: indexUrl.MaskedValue);
						}
					}
				}
			}
			else
			{
				// Without NoIndex, an empty IndexUrl leaves pip's own default index. Extra index
				// URLs are still added.
				var indexUrl = context.ExpandStringWithMask(this.IndexUrl, "Index URL");
				if (!string.IsNullOrWhiteSpace(indexUrl.Value))
				{
					commandArgs.AddWithValue("--index-url", indexUrl.Value, quote: QuoteType.Safe, maskedValue: indexUrl.MaskedValue);
				}
				foreach (var extraIndexUrl in context.ExpandStringsWithMask(this.ExtraIndexUrls, "Extra Index URL"))
				{
					if (!string.IsNullOrWhiteSpace(extraIndexUrl.Value))
					{
						commandArgs.AddWithValue("--extra-index-url", extraIndexUrl.Value, quote: QuoteType.Safe, maskedValue: extraIndexUrl.MaskedValue);
					}
				}
			}

			// Verbosity.
			if (this.Verbosity != PipVerbosity.Normal)
			{
				// Maps the setting to pip's repeated flags: Quiet gives -qqq, Error -qq, Warning
				// -q and Verbose -v. Normal adds nothing.
				var verbosity = "-";
				switch (this.Verbosity)
				{
					case PipVerbosity.Quiet:
						verbosity += "qqq";
						break;
					case PipVerbosity.Error:
						verbosity += "qq";
						break;
					case PipVerbosity.Warning:
						verbosity += "q";
						break;
					case PipVerbosity.Verbose:
						verbosity += "v";
						break;
				}
				commandArgs.Add(verbosity);
			}
			// Log File.
			var log = context.ExpandStringWithMask(this.LogFile, "Log File");
			if (!string.IsNullOrWhiteSpace(log.Value))
			{
				commandArgs.AddWithValue("--log", log.Value, quote: QuoteType.Safe, maskedValue: log.MaskedValue);
			}
			// Cache.
			if (this.NoCache)
			{
				// NoCache takes precedence, so CacheDir is not read at all in this branch.
				commandArgs.Add("--no-cache-dir");
			}
			else
			{
				var cacheDir = context.ExpandStringWithMask(this.CacheDir, "Cache Directory");
				if (!string.IsNullOrWhiteSpace(cacheDir.Value))
				{
					commandArgs.AddWithValue("--cache-dir", cacheDir.Value, quote: QuoteType.Safe, maskedValue: cacheDir.MaskedValue);
				}
			}
			// Isolated.
			if (this.Isolated)
			{
				commandArgs.Add("--isolated");
			}

			// Requirements and constraints files are appended last. Each value is trimmed, masked
			// form included, to drop stray spaces around a line.
			foreach (var requirementsFile in context.ExpandStringsWithMask(this.RequirementsFiles, "Requirements File"))
			{
				if (!string.IsNullOrWhiteSpace(requirementsFile.Value))
				{
					commandArgs.AddWithValue("-r", requirementsFile.Value.Trim(), quote: QuoteType.Safe, maskedValue: requirementsFile.MaskedValue.Trim());
				}
			}
			foreach (var constraintsFile in context.ExpandStringsWithMask(this.ConstraintsFiles, "Constraints File"))
			{
				if (!string.IsNullOrWhiteSpace(constraintsFile.Value))
				{
					commandArgs.AddWithValue("-c", constraintsFile.Value.Trim(), quote: QuoteType.Safe, maskedValue: constraintsFile.MaskedValue.Trim());
				}
			}
		}

		/// <summary>
		/// Provides a single default collector that searches the directories in %PATH% for Pip.exe,
		/// stores the result in the property "Path", and runs on the agent.
		/// </summary>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			var collectors = new[]
			{
				new PropertyCollectorDefinition(new System.Guid("{9BBEDBAE-1A7E-440A-BCBF-BE7EF95F2F02}"), "Pip.Default", "Default property collector for Pip.",  new PathFinderPlugIn { Executable = "Pip.exe", PropertyName = "Path", SearchPaths = new[] { "%PATH%" }}, PropertyCollectorRunOn.Agent, null)
			};

			return collectors;
		}
		/// <summary>
		/// Matches collector names that are exactly "Pip" or start with "Pip.", such as
		/// "Pip.Default".
		/// </summary>
		public override string PropertyCollectorPattern => @"^Pip(?:\.|$)";

		// Validation.
		public override bool Validate(IExpansionContext context)
		{
			// Setting Tab.
			// Working Folder.
			if (!string.IsNullOrWhiteSpace(this.WorkingFolder))
			{
				// Only non-blank fields are checked. Blank values are left to the defaults used
				// when building arguments.
				ExpressionUtils.ValidateExpressionPathField(this.WorkingFolder, "Working Folder", false, true);
			}
			// Requirements File.
			if (RequirementsFiles != null)
			{
				foreach (var p in RequirementsFiles)
				{
					// Blank lines are skipped to match the argument builder, which drops them too.
					if (string.IsNullOrWhiteSpace(p)) continue;

					ExpressionUtils.ValidateExpressionPathField(p, "Requirements File", false, false);
				}
			}
			// Constraints Files.
			if (ConstraintsFiles != null)
			{
				foreach (var p in ConstraintsFiles)
				{
					if (string.IsNullOrWhiteSpace(p)) continue;

					ExpressionUtils.ValidateExpressionPathField(p, "Constraints File", false, false);
				}
			}

			// Connection Tab.
			// Cert.
			if (!string.IsNullOrWhiteSpace(this.Cert))
			{
				ExpressionUtils.ValidateExpressionPathField(this.Cert, "CA Certificate", false, true);
			}
			// ClientCert.
			if (!string.IsNullOrWhiteSpace(this.ClientCert))
			{
				ExpressionUtils.ValidateExpressionPathField(this.ClientCert, "Client Certificate", false, true);
			}

			// Installation Tab.
			// Build.
			if (!string.IsNullOrWhiteSpace(this.Build))
			{
				ExpressionUtils.ValidateExpressionPathField(this.Build, nameof(this.Build), false, true);
			}

			// Options.
			// Log File.
			if (!string.IsNullOrWhiteSpace(this.LogFile))
			{
				ExpressionUtils.ValidateExpressionPathField(this.LogFile, "Log File", false, false);
			}
			// Cache Dir.
			if (!string.IsNullOrWhiteSpace(this.CacheDir))
			{
				ExpressionUtils.ValidateExpressionPathField(this.CacheDir, "Cache Directory", false, true);
			}
			// Index Tab.
			// No Index.
			if (this.NoIndex)
			{ // Find Links.
				// Find links are validated only when NoIndex is set, and index URLs only
				// otherwise. This mirrors which fields AddGlobalCommandLineArguments reads.
				if (this.FindLinks != null)
				{
					foreach (var findLink in this.FindLinks)
					{
						if (string.IsNullOrWhiteSpace(findLink)) continue;

						ExpressionUtils.ValidateExpressionPathField(findLink, "Find Links", false, false);
					}
				}
			}
			else
			{	// Index Url.
				if (!string.IsNullOrWhiteSpace(this.IndexUrl))
				{
					// The index URL must form an absolute URI.
					ExpressionUtils.ValidateExpressionUrlField(this.IndexUrl, "Index URL", System.UriKind.Absolute);
				}
				// Extra Index Urls.
				if (this.ExtraIndexUrls != null)
				{
					foreach (var extraIndex in this.ExtraIndexUrls)
					{
						if (string.IsNullOrWhiteSpace(extraIndex)) continue;

						ExpressionUtils.ValidateExpressionPathField(extraIndex, "Extra Index URL", false, false);
					}
				}
			}

			// The field checks above return nothing here, so the boolean result comes from the
			// base class validation.
			return base.Validate(context);
		}
	}
}

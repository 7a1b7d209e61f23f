using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Base for pip actions that accept the wheel compatibility filters, shared by the download and
    /// install actions. It only adds arguments; choosing the pip subcommand and the package is left
    /// to the derived class.
    /// </summary>
    public class PipActionWithPlatform : PipActionBase
    {
        #region Advanced

        /// <summary>
        /// Only use wheels compatible with specified platform (e.g. 'win32', 'linux_i386', 'linux_x86_64'). 
        /// Defaults to the platform of the running system. [--platform]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Platform", Order = 1, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Only use wheels compatible with specified platform (e.g. 'win32', 'linux_i386', 'linux_x86_64'). Defaults to the platform of the running system. [--platform]",
			PlaceHolderText = "win32")]
        public string Platform { get; set; }

        /// <summary>
        /// Only use wheels compatible with specified Python implementation (e.g. ‘pp’, ‘jy’, ‘cp’, or ‘ip’). 
        /// Defaults to the current interpreter implementation. Use ‘py’ to force implementation-agnostic wheels. [--implementation]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Implementation", Order = 2, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Only use wheels compatible with specified Python implementation (e.g. ‘pp’, ‘jy’, ‘cp’, or ‘ip’). Defaults to the current interpreter implementation. Use ‘py’ to force implementation-agnostic wheels. [--implementation]",
			PlaceHolderText = "pp")]
        public string Implementation { get; set; }

        /// <summary>
        /// Only use wheels compatible with specified Python interpreter version. If not specified, then the current system interpreter minor version is used. Either a major version (e.g. ‘3’) can be specified to match all minor revs of that major version or a minor version (e.g. ‘34’) can also be specified. [--python-version]
        /// </summary>
		[DataMember]
        [PlugInProperty("Python", "Python Version", Order = 3, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Only use wheels compatible with specified Python interpreter version. If not specified, then the current system interpreter minor version is used. Either a major version (e.g. ‘3’) can be specified to match all minor revs of that major version or a minor version (e.g. ‘34’) can also be specified. [--python-version]",
			PlaceHolderText = "3")]
        public string PythonVersion { get; set; }

        /// <summary>
        /// Only use wheels compatible with specified Python ABI (e.g. ‘pypy_41’). Defaults to the current interpreter ABI tag. Generally you will need to specify --implementation, --platform and --python-version when using this option. [--abi]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Python ABI", Order = 4, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Only use wheels compatible with specified Python ABI (e.g. ‘pypy_41’). Defaults to the current interpreter ABI tag. Generally you will need to specify --implementation, --platform and --python-version when using this option. [--abi]",
			PlaceHolderText = "pypy_41")]
        public string Abi { get; set; }

        /// <summary>
        /// Require a hash to check against each requirement for repeatable installs. This option is implied when any package in a requirements file has a --hash option. [--require-hashes]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Require a hash to check against each requirement for repeatable installs. This option is implied when any package in a requirements file has a --hash option. [--require-hashes]", Order = 6, Type = PlugInPropertyType.Boolean)]
        public bool RequireHashes { get; set; }

        /// <summary>
        /// Include pre-release and development versions. By default, pip only finds stable versions. [--pre]
        /// </summary>
        [DataMember]
        [PlugInProperty("Python", "Include pre-release and development versions. By default, pip only finds stable versions. [--pre]", Order = 7, Type = PlugInPropertyType.Boolean)]
        public bool IncludePreRelease { get; set; }

        #endregion

        /// <summary>
        /// Appends the base class's global arguments followed by the platform, implementation,
        /// version and ABI filters and the hash and pre-release switches. Callers invoke this right
        /// after the subcommand, so these options precede anything the derived class adds later.
        /// </summary>
        protected override void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
        {
            // The base arguments go first so that the filters below follow them in the final
            // command line.
            base.AddGlobalCommandLineArguments(context, commandArgs);

			// Each text setting is expanded for variables before it is tested, so a field whose
			// expression resolves to blank or whitespace emits no option rather than an empty
			// value.
			var resolvedPlatform = context.ExpandStringWithMask(Platform, "Platform");
            if (!String.IsNullOrWhiteSpace(resolvedPlatform.Value))
            {
				// The masked value is passed alongside the real value so that any masked parts of
				// the expansion are hidden when the command line is displayed.
				commandArgs.AddWithValue("--platform", resolvedPlatform.Value, QuoteType.Double, false, SecretType.None, resolvedPlatform.MaskedValue);
            }

			// The label passed here is "Python Version" rather than "Implementation", so an
			// expansion message for this field shows the version label.
			var resolvedImplementation = context.ExpandStringWithMask(Implementation, "Python Version");
            if (!String.IsNullOrWhiteSpace(resolvedImplementation.Value))
            {
				commandArgs.AddWithValue("--implementation", resolvedImplementation.Value, QuoteType.Double, false, SecretType.None, resolvedImplementation.MaskedValue);
            }

			var resolvedPythonVersion = context.ExpandStringWithMask(PythonVersion, "Python Version");
			if (!String.IsNullOrWhiteSpace(resolvedPythonVersion.Value))
            {
				commandArgs.AddWithValue("--python-version", resolvedPythonVersion.Value, QuoteType.Double, false, SecretType.None, resolvedPythonVersion.MaskedValue);
            }

			var resolvedAbi = context.ExpandStringWithMask(Abi, "Python Abi");
            if (!String.IsNullOrWhiteSpace(resolvedAbi.Value))
            {
				commandArgs.AddWithValue("--abi", resolvedAbi.Value, QuoteType.Double, false, SecretType.None, resolvedAbi.MaskedValue);
            }

            // Both switches are plain flags with no value; when unset, nothing is written and pip
            // uses its own defaults.
            if (RequireHashes)
                commandArgs.Add("--require-hashes");

            if (IncludePreRelease)
                commandArgs.Add("--pre");
        }
    }
}

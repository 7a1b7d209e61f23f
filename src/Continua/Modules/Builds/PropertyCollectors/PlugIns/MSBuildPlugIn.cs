/*
 * Resolves where a chosen MSBuild version is installed and publishes the result as three
 * properties in the caller's namespace: Path, PathX86 and PathX64. GetPropertyValues branches on
 * Version. Versions 2.0 to 4.0 take .NET Framework folders from DotNetFrameworkPlugIn. Versions 12
 * and 14 read a registry value. Versions 15 onward probe Visual Studio install folders and then an
 * environment variable. For 12 and later, the user's ExtraSearchPaths are tried before any
 * built-in lookup, and AddPaths turns the one found folder into all three properties. When nothing
 * is found the list comes back empty rather than holding blank values.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Compilers", "MSBuild")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths for the specified version of MSBuild.")]
    public class MSBuildPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// Registry root for MSBuild versions. It ends in a backslash because the version string is
        /// appended directly, so adding "14.0" gives ...\MSBuild\14.0.
        /// </summary>
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSBuild\";
        /// <summary>
        /// Read instead of RegistryKey when the process is 64-bit. Wow6432Node is the 32-bit
        /// registry view.
        /// </summary>
        private const string RegistryKey_WoW64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\MSBuild\";

        /// <summary>
        /// The MSBuild version being used.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Behaviour", "MSBuild Version", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(MSBuildVersion.MSBuild16))]
        public MSBuildVersion Version { get; set; }

        /// <summary>
        /// Each array entry is one line from the text box. An entry may still hold several paths
        /// separated by semicolons, which CheckAdditionalSearchPaths splits apart.
        /// </summary>
        [PlugInProperty("Path", "Extra Search Paths", Type = PlugInPropertyType.Text, MaxLength = 10240, Order = 100, Description = "Additional (non-default) paths to search for the MSBuild installation", HoverInformation = "One path per line. Note that environment variables e.g. %HOME% can be used and will be expanded.")]
        [VisibilityRule(nameof(Version), PlugInRuleOperator.In, "MSBuild12,MSBuild14,MSBuild15,MSBuild16,MSBuild17")]
        public string[] ExtraSearchPaths { get; set; }

        /// <summary>
        /// Turns a version into its registry subkey name, and any value without a case falls back
        /// to "4.0". In this file it is only called for MSBuild12 and MSBuild14, giving "12.0" and
        /// "14.0".
        /// </summary>
        private static string VersionToRegString(MSBuildVersion version)
        {
            switch (version)
            {
                case MSBuildVersion.MSBuild20:
                    return "2.0";
                case MSBuildVersion.MSBuild35:
                    return "3.5";
                case MSBuildVersion.MSBuild40:
                    return "4.0";
                case MSBuildVersion.MSBuild12:
                    return "12.0";
                case MSBuildVersion.MSBuild14:
                    return "14.0";
                case MSBuildVersion.MSBuild15:
                    return "15.0";
                case MSBuildVersion.MSBuild16:
                    return "16.0";
                case MSBuildVersion.MSBuild17:
                    return "17.0";
                case MSBuildVersion.MSBuild18:
                    return "18.0";
                default:
                    return "4.0";
            }
        }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Path", "PathX86", "PathX64" };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();

            // Each branch appends only the properties it can resolve, so a caller may receive
            // anywhere from zero to three entries.
            switch (Version)
            {
                case MSBuildVersion.MSBuild20:
                case MSBuildVersion.MSBuild35:
                case MSBuildVersion.MSBuild40:
                    {
                        // The initial value only satisfies definite assignment, because the inner
                        // switch sets it for each of the three versions that reach this block.
                        FrameworkVersion dotNetVersion = FrameworkVersion.DotNet40;
                        switch (Version)
                        {
                            case MSBuildVersion.MSBuild20:
                                dotNetVersion = FrameworkVersion.DotNet20;
                                break;
                            case MSBuildVersion.MSBuild35:
                                dotNetVersion = FrameworkVersion.DotNet35;
                                break;
                            case MSBuildVersion.MSBuild40:
                                dotNetVersion = FrameworkVersion.DotNet40;
                                break;
                        }
                        // Each bitness is looked up separately and added only if its directory
                        // exists, so a missing folder simply leaves out that one property name.
                        string defaultPath = DotNetFrameworkPlugIn.GetFrameworkPath(dotNetVersion, MSBuildBitness.Default);
                        if (Directory.Exists(defaultPath))
                        {
                            result.Add(new PropertyInfo(@namespace, "Path", defaultPath));
                        }

                        string x86Path = DotNetFrameworkPlugIn.GetFrameworkPath(dotNetVersion, MSBuildBitness.X86);
                        if (Directory.Exists(x86Path))
                        {
                            result.Add(new PropertyInfo(@namespace, "PathX86", x86Path));
                        }

                        string x64Path = DotNetFrameworkPlugIn.GetFrameworkPath(dotNetVersion, MSBuildBitness.X64);
                        if (Directory.Exists(x64Path))
                        {
                            result.Add(new PropertyInfo(@namespace, "PathX64", x64Path));
                        }
                    }
                    break;
                case MSBuildVersion.MSBuild12:
                case MSBuildVersion.MSBuild14:
                    {
                        // Fetch from any overrides first.
                        var msBuildInstallationPath = CheckAdditionalSearchPaths(@namespace);
                        // A blank result covers both cases: no extra path held MSBuild.exe (null),
                        // or no extra paths were configured (empty).
                        if (string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            var versionString = VersionToRegString(Version);
                            var localMachineKey = Environment.Is64BitProcess ? RegistryKey_WoW64 : RegistryKey;
                            localMachineKey += versionString;
                            // GetValue gives null when the key or value is absent, and the as-cast
                            // also gives null for a non-string value. In either case no paths are
                            // added below.
                            msBuildInstallationPath = Registry.GetValue(localMachineKey, "MSBuildOverrideTasksPath", null) as string;
                        }
                        // A registry-provided folder is only checked for existence here, not for
                        // containing MSBuild.exe as the later branches require.
                        if (Directory.Exists(msBuildInstallationPath))
                        {
                            AddPaths(result, @namespace, msBuildInstallationPath);
                        }
                    }
                    break;
                case MSBuildVersion.MSBuild15:
                    {
                        var msBuildInstallationPath = CheckAdditionalSearchPaths(@namespace);
                        if (string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            // Version 15 probes the VS 2017 folder layout.
                            msBuildInstallationPath = CheckPossibleMSBuildPaths(15);
                        }

                        if (!string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            AddPaths(result, @namespace, msBuildInstallationPath);
                        }
                    }
                    break;
                // The default branch serves MSBuild16 and any Version not listed elsewhere,
                // probing the VS 2019 layout.
                default:
                    {
                        var msBuildInstallationPath = CheckAdditionalSearchPaths(@namespace);
                        if (string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            msBuildInstallationPath = CheckPossibleMSBuildPaths(16);
                        }

                        if (!string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            AddPaths(result, @namespace, msBuildInstallationPath);
                        }
                    }
                    break;
                // Same search order as the branches above, using the VS 2022 layout.
                case MSBuildVersion.MSBuild17:
                    {
                        var msBuildInstallationPath = CheckAdditionalSearchPaths(@namespace);
                        if (string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            msBuildInstallationPath = CheckPossibleMSBuildPaths(17);
                        }

                        if (!string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            AddPaths(result, @namespace, msBuildInstallationPath);
                        }
                    }
                    break;
                // Same search order again, using the layout for major version 18.
                case MSBuildVersion.MSBuild18:
                    {
                        var msBuildInstallationPath = CheckAdditionalSearchPaths(@namespace);
                        if (string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            msBuildInstallationPath = CheckPossibleMSBuildPaths(18);
                        }

                        if (!string.IsNullOrWhiteSpace(msBuildInstallationPath))
                        {
                            AddPaths(result, @namespace, msBuildInstallationPath);
                        }
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns true only when path is an existing directory that contains MSBuild.exe. Any
        /// exception, such as from a malformed path or denied access, is swallowed and reported as
        /// false.
        /// </summary>
        private static bool CheckPathForExecutable(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return false;
                }

                var executablePath = Path.Combine(path, "MSBuild.exe");
                if (!File.Exists(executablePath))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Ignore if this fails. Who knows what Permissions issues we might hit.
                // If there really problems, they'll be caught later.
            }

            return false;
        }

        /// <summary>
        /// Returns the first entry from ExtraSearchPaths that contains MSBuild.exe. It returns
        /// empty when the list is null and null when nothing matches, and callers treat both alike
        /// through IsNullOrWhiteSpace.
        /// </summary>
        private string CheckAdditionalSearchPaths(string @namespace)
        {
            if (this.ExtraSearchPaths == null)
            {
                return string.Empty;
            }

            foreach (var path in this.ExtraSearchPaths)
            {
                // Variables are expanded before splitting, so a variable holding a list
                // contributes each of its items. For example, "%TOOLS%;C:\MSBuild" with TOOLS=C:\A
                // yields C:\A and C:\MSBuild, and empty pieces are dropped.
                var pathSplit = EnvironmentVariableUtilities.ExpandEnvironmentVariables(path).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pathToSplit in pathSplit)
                {
                    // Whitespace and surrounding quotes are stripped so that quoted paths
                    // containing spaces still resolve.
                    var pathToCheck = pathToSplit.Trim().RemoveQuotes();

                    // Invalid characters only trigger a warning. The path is still probed, and any
                    // exception that causes is turned into a miss by CheckPathForExecutable.
                    if (PathUtilities.CheckForInvalidPathChars(pathToCheck))
                    {
                        Log.Write.Warning("Path Finder Plugin", "The search path \'{0}\' (expanded to \'{1}\') for property collector namespace \'{2}\' contains invalid path characters.", path, pathToCheck, @namespace);
                    }

                    if (CheckPathForExecutable(pathToCheck))
                    {
                        return pathToCheck;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Edition folder names, tried in this order under each Program Files root. The first
        /// edition holding MSBuild.exe wins, so Community is chosen over Enterprise when both are
        /// installed.
        /// </summary>
        private readonly string[] _editionPaths = { "Community", "Professional", "Enterprise", "BuildTools", "TestAgent", "Preview", "Insiders" };

        /// <summary>
        /// Probes the Visual Studio layout for major version 15 to 18 and returns the first Bin
        /// folder containing MSBuild.exe, or null if none does.
        /// </summary>
        private string CheckPossibleMSBuildPaths(int version)
        {
            // Both lookups run before any probing, so an unsupported version throws
            // ArgumentException at once.
            var pathFormat = GetMSBuildPathFormat(version);
            var environmentVariableName = GetMSBuildEnvironmentVariable(version);

            // Only 17 and 18 try the ProgramFiles special folder first, for example Program
            // Files\Microsoft Visual Studio\2022\Community\Msbuild\Current\Bin. Versions 15 and 16
            // go straight to the x86 root below.
            if (version > 16)
            {
                // Start looking in the 64-bit Program Files folder.
                var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                foreach (var edition in _editionPaths)
                {
                    var pathToTry = Path.Combine(programFilesPath, string.Format(pathFormat, edition));
                    if (CheckPathForExecutable(pathToTry))
                    {
                        return pathToTry;
                    }
                }
            }

            // Next try the 32-bit version of Program Files, or the 64-bit version of Program Files on 64-bit systems
            var programFilesX86Path = Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                ? Environment.SpecialFolder.ProgramFilesX86
                : Environment.SpecialFolder.ProgramFiles);
            foreach (var edition in _editionPaths)
            {
                var pathToTry = Path.Combine(programFilesX86Path, string.Format(pathFormat, edition));
                if (CheckPathForExecutable(pathToTry))
                {
                    return pathToTry;
                }
            }

            // If that doesn't work, check for the version's environment variable (e.g. ``MSBuild15Path``).
            var environmentProvidedPath = Environment.GetEnvironmentVariable(environmentVariableName);
            // A path taken from the environment variable must also contain MSBuild.exe before it
            // is accepted.
            if (!string.IsNullOrWhiteSpace(environmentProvidedPath) && CheckPathForExecutable(environmentProvidedPath))
            {
                return environmentProvidedPath;
            }

            return null;
        }

        /// <summary>
        /// Returns a path relative to Program Files, with {0} standing for the edition name, which
        /// CheckPossibleMSBuildPaths fills in and combines with each root. Any version other than
        /// 15 to 18 throws.
        /// </summary>
        private static string GetMSBuildPathFormat(int version)
        {
            string pathFormat;

            switch (version)
            {
                // VS 2017
                case 15:
                    pathFormat = @"Microsoft Visual Studio\2017\{0}\MSBuild\15.0\Bin";
                    break;
                // VS 2019
                case 16:
                    pathFormat = @"Microsoft Visual Studio\2019\{0}\MSBuild\Current\Bin";
                    break;
                // VS 2022
                case 17:
                    pathFormat = @"Microsoft Visual Studio\2022\{0}\Msbuild\Current\Bin";
                    break;
                // VS 18
                case 18:
                    pathFormat = @"Microsoft Visual Studio\18\{0}\MSbuild\Current\Bin";
                    break;
                default:
                    throw new ArgumentException($"Unsupported MSBuild version: {version}");
            }

            return pathFormat;
        }

        /// <summary>
        /// Names the per-version variable, for example 16 gives MSBuild16Path. It supports the same
        /// range as GetMSBuildPathFormat and throws the same way.
        /// </summary>
        private static string GetMSBuildEnvironmentVariable(int version)
        {
            string environmentVariableName;

            switch (version)
            {
                // VS 2017
                case 15:
                    environmentVariableName = "MSBuild15Path";
                    break;
                // VS 2019
                case 16:
                    environmentVariableName = "MSBuild16Path";
                    break;
                // VS 2022
                case 17:
                    environmentVariableName = "MSBuild17Path";
                    break;
                // VS 18
                case 18:
                    environmentVariableName = "MSBuild18Path";
                    break;
                default:
                    throw new ArgumentException($"Unsupported MSBuild version: {version}");
            }

            return environmentVariableName;
        }

        /// <summary>
        /// Adds the paths, based on the directoryPath.
        /// </summary>
        private void AddPaths(IList<PropertyInfo> result, string @namespace, string directoryPath)
        {
            // Example: for C:\VS\MSBuild\Current\Bin, PathX86 is that folder and PathX64 is
            // C:\VS\MSBuild\Current\Bin\amd64\ with a trailing backslash. Path is the amd64 folder
            // in a 64-bit process, and that subfolder is not checked for existence.
            var x64Path = Path.Combine(directoryPath, @"amd64\");
            var defaultPath = Environment.Is64BitProcess ? x64Path : directoryPath;
            result.Add(new PropertyInfo(@namespace, "Path", defaultPath));
            result.Add(new PropertyInfo(@namespace, "PathX86", directoryPath));
            result.Add(new PropertyInfo(@namespace, "PathX64", x64Path));
        }

        /// <summary>
        /// Formats the enum name, giving for example "Finds the paths for MSBuild16".
        /// </summary>
        public override string Description => string.Format("Finds the paths for {0}", this.Version);

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new MSBuildDescriptor(@namespace, this);
        }
    }

    /// <summary>
    /// Hands the base a factory that builds another descriptor of this same type from a namespace
    /// and a plugin.
    /// </summary>
    public class MSBuildDescriptor : PropertyCollectorDescriptor<MSBuildPlugIn>
    {
        public MSBuildDescriptor(string @namespace, MSBuildPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new MSBuildDescriptor(n, p))
        {
        }
    }
}

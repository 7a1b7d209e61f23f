/*
 * Describes the operating system and runtime the process is on as properties under the namespace
 * OS, on agents and server alike. GetPropertyValues reads Environment.OSVersion for platform and
 * version numbers and checks for the Mono runtime. On Windows NT it also takes the product name
 * and update build revision from the registry. The display name is then resolved through a chain
 * of fallbacks: the registry name with its edition stripped, then the version table in
 * GetOSNameFromVersion, then the raw version string.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Utils;
using Microsoft.Win32;
using ElementType = Continua.Common.Expressions.ElementType;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("System", "Operating System")]
    public class OperatingSystemPlugin : NonEditablePropertyCollectorPlugin
    {
        public override IEnumerable<string> GetPropertyNames()
        {
            return new[]
                   {
                       "Platform", //windows / mac / unix
                       "Runtime", //dotnet / mono
                       "Name",
                       "FullName",
                       "Arch",
                       "ServicePack",
                       "HostName",
                       "IsWindowsOS",
                       "IsMacOS",
                       "IsLinuxOS",
                       "VersionString",
                       "MajorVersion",
                       "MinorVersion",
                       "BuildVersion",
                       "RevisionVersion",
                       "Bitness",
                       "WindowsUpdateBuildRevision" // always blank in non-Windows
                   };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var retVal = new List<PropertyInfo>();
            var runtime = @"DotNet";
            // Type.GetType returns null when the Mono.Runtime type cannot be found, so any runtime
            // without it is reported as DotNet.
            if (Type.GetType(@"Mono.Runtime") != null)
            {
                runtime = @"Mono";
            }
            retVal.Add(new PropertyInfo(@namespace, @"Runtime", runtime, ElementType.Text, true));

            var envOS = Environment.OSVersion;
            retVal.Add(new PropertyInfo(@namespace, "Platform", envOS.Platform.ToString(), ElementType.Text, true));

            // OS Name and Full Name
            var name = string.Empty;
            var fullName = string.Empty;
            var isWindows = false;
            var isMac = false;
            var isLinux = false;
            // Stays empty unless the Windows registry supplies it, so the property is blank on
            // other platforms.
            var updateBuildRevision = string.Empty;

            switch (envOS.Platform)
            {
                case PlatformID.MacOSX:
                    name = @"MacOSX";
                    isMac = true;
                    break;
                case PlatformID.Unix:
                    // Any Unix platform value sets the Linux flag; PlatformID has no separate
                    // Linux member.
                    name = @"Unix";
                    isLinux = true;
                    break;
                case PlatformID.Win32NT:
                    isWindows = true;
                    var regpath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                    try
                    {
                        // Registry.GetValue returns the default empty string when the value is
                        // missing, and null when the key itself is missing; in that case ToString
                        // throws and the catch below clears both names.
                        fullName = Registry.GetValue(regpath, "productName", string.Empty).ToString();
                        var suffixes = new []
                        {
                            "Home", "Pro", "Professional",
                            "Starter", "Home Basic", "Home Premium", "Ultimate",
                            "Pro for Workstations", "Pro Education", "Business", "Education", "Enterprise", "Enterprise LTSC",
                            "Professional 64-bit Edition", "64-bit Edition", "Media Center Edition", "Media Center Edition 2004", "Media Center Edition 2005", "Media Center Edition 2006",
                            "With Bing",
                            "Standard", "Essentials", "Datacenter", "Foundation", "Web"
                        };

                        // The first suffix in array order that ends fullName wins, so longer
                        // editions must precede their own endings. Windows XP Professional 64-bit
                        // Edition matches Professional 64-bit Edition and becomes Windows XP,
                        // whereas matching 64-bit Edition first would leave Windows XP
                        // Professional. Windows 10 Pro becomes Windows 10.
                        foreach (var suffix in suffixes)
                        {
                            if (fullName.EndsWith(suffix))
                            {
                                name = fullName.Substring(0, fullName.Length - suffix.Length).Trim();
                                break;
                            }
                        }
                        // No matching suffix, or a suffix that is the whole name, leaves name
                        // blank, so the full product name is used as is.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = fullName;
                        }
                    }
                    catch
                    {
                        fullName = string.Empty;
                        name = string.Empty;
                    }
                    try
                    {
                        // Read separately, so a missing UBR value does not discard the product
                        // name already found.
                        updateBuildRevision = Registry.GetValue(regpath, "UBR", string.Empty).ToString();
                    }
                    catch
                    {} // not available on Windows 8

                    // Reached when the registry gave nothing usable; the version table may still
                    // return empty, which the general fallback below covers.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // failed to obtain name from registry according to version
                        name = GetOSNameFromVersion(envOS.Version);
                    }

                    break;
                case PlatformID.Xbox:
                    name = "Xbox";
                    break;
            }

            // Platforms the switch does not name, such as Win32Windows or WinCE, and Windows cases
            // where every lookup failed end up with the raw OSVersion.VersionString.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = envOS.VersionString;
            }

            // FullName comes from the registry only on Windows; when that is empty it repeats
            // Name.
            if (string.IsNullOrWhiteSpace(fullName))
            {
                fullName = name;
            }

            retVal.Add(new PropertyInfo(@namespace, "Name", name, ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "FullName", fullName, ElementType.Text, true));

            // version string and number
            retVal.Add(new PropertyInfo(@namespace, "VersionString", envOS.VersionString, ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "MajorVersion", envOS.Version.Major.ToString(), ElementType.Numeric, true));
            retVal.Add(new PropertyInfo(@namespace, "MinorVersion", envOS.Version.Minor.ToString(), ElementType.Numeric, true));
            retVal.Add(new PropertyInfo(@namespace, "BuildVersion", envOS.Version.Build.ToString(), ElementType.Numeric, true));
            retVal.Add(new PropertyInfo(@namespace, "RevisionVersion", envOS.Version.Revision.ToString(), ElementType.Numeric, true));

            // calculated architecture, not from version or not available from version
            var arch = EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("PROCESSOR_ARCHITECTURE");
            // The PROCESSOR_ARCHITECTURE value is passed through unchanged, whatever the utility
            // returns on a system that does not set it.
            retVal.Add(new PropertyInfo(@namespace, "Arch", arch, ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "ServicePack", envOS.ServicePack, ElementType.Text, true));

            // bool.ToString gives True or False, stored as text rather than numeric.
            retVal.Add(new PropertyInfo(@namespace, "IsWindowsOS", isWindows.ToString(), ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "IsMacOS", isMac.ToString(), ElementType.Text, true));
            retVal.Add(new PropertyInfo(@namespace, "IsLinuxOS", isLinux.ToString(), ElementType.Text, true));

            // Bitness follows the operating system, not the process, so a 32-bit process on 64-bit
            // Windows still reports 64-bit.
            var bitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            retVal.Add(new PropertyInfo(@namespace, "Bitness", bitness, ElementType.Text, true));

            retVal.Add(new PropertyInfo(@namespace, "WindowsUpdateBuildRevision", updateBuildRevision, ElementType.Text, true));

            return retVal;
        }

        /// <summary>
        /// Fallback used only on Windows NT when the registry name is blank. Major 6 versions
        /// return a client and a server name joined by a pipe because both share the same numbers.
        /// 5.2 is split by build: 5.2.2600 stays Windows XP, while 5.2.3790 is Windows Server 2003.
        /// </summary>
        private static string GetOSNameFromVersion(Version version)
        {
            switch (version.Major)
            {
                case 5:
                    switch (version.Minor)
                    {
                        case 0:
                            return "Windows 2000";
                        case 1:
                            return "Windows XP";
                        case 2:
                            return version.Build < 3790 ? "Windows XP" : "Windows Server 2003";
                        default:
                            return string.Empty;
                    }
                case 6:
                    switch (version.Minor)
                    {
                        case 0:
                            return "Windows Vista|Windows Server 2008";
                        case 1:
                            return "Windows 7|Windows Server 2008 R2";
                        case 2:
                            return "Windows 8|Windows Server 2012";
                        case 3:
                            return "Windows 8.1|Windows Server 2012 R@";
                        default:
                            return string.Empty;
                    }
                case 10:
                    // Windows 10 and 11 both report 10.0, so the build decides: 10.0.19045 gives
                    // Windows 10 and 10.0.22631 gives Windows 11; any minor other than 0 gives an
                    // empty name.
                    return version.Minor == 0 ? version.Build < 22000 ? "Windows 10" : "Windows 11" : string.Empty;
                default:
                    // Unknown majors return empty, so the caller falls back to the version string.
                    return string.Empty;
            }
        }

        public override string Description
        {
            get { return @"Operating System Property Collector"; }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new OperatingSystemPluginDescriptor(@namespace, this);
        }

        public override string Namespace
        {
            get { return @"OS"; }
        }

        public override bool RunOnAgent
        {
            get { return true; }
        }

        public override bool RunOnServer
        {
            get { return true; }
        }

        public override Guid UniqueCollectorId(bool forAgent)
        {
            // Agent and server each get their own fixed GUID, picked by forAgent.
            return forAgent ? new Guid("{BB8FED72-33C5-45A5-AF59-E14F880EFE1E}") : new Guid("{57F73F59-3E60-428B-8138-38D36E38C719}");
        }
    }

    public class OperatingSystemPluginDescriptor : PropertyCollectorDescriptor<OperatingSystemPlugin>
    {
        public OperatingSystemPluginDescriptor(string @namespace, OperatingSystemPlugin plugin)
            : base(@namespace, plugin, (n, p) => new OperatingSystemPluginDescriptor(n, p))
        {

        }
    }
}

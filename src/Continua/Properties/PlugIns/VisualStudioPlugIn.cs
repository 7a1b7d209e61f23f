/*
 * Finds the install directory of a chosen Visual Studio version in the local machine registry and
 * reports the path to `devenv.com` as a property. The version enum is mapped to a registry version
 * number, such as "10.0". From VS2008 on, one of the listed language subkeys must also exist under
 * `Setup` before `InstallDir` is read. Older versions read `InstallDir` directly.
 * `VisualStudioDescriptor` wraps the plug-in for queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using Continua.Properties.PlugIns;
using Continua.Querying.Descriptors;
using Continua.Shared.Exceptions;
using Continua.API.PlugIns;
using Microsoft.Win32;

namespace Continua.Properties.PlugIns
{
    [PlugIn("Compilers", "VisualStudio")]
    [Serializable]
    public class VisualStudioPlugIn : PropertyCollectorPlugIn
    {

        /// <summary>
        /// These are the language component subkeys under `Setup`. At least one must be present for
        /// a VS2008 or later install to be treated as real.
        /// </summary>
        private readonly string[] keyNames = new[] { "VB", "VC", "VC#", "F#" };

        private const string baseRegPathx86 = @"SOFTWARE\Microsoft\VisualStudio\";
        /// <summary>
        /// A 64-bit process reads the Wow6432Node branch, where the 32-bit Visual Studio keys are
        /// kept. A 32-bit process reads the plain SOFTWARE path.
        /// </summary>
        private const string baseRegPathx64 = @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\";

        [DataMember(Order = 1)]
        [PlugInProperty("Options", "Version", Default = "VS2010", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public VisualStudioVersion Version { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Path" };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();
            string installPath = GetInstallPath(Version);
            // When no install directory is found, the result list is empty, not an error.
            if (!string.IsNullOrEmpty(installPath))
            {
                try
                {
                    // `Path.Combine` throws on invalid path characters, and that is reported as a
                    // plug-in execution failure that names the bad path.
                    installPath = Path.Combine(installPath, "devenv.com");
                }
                catch (Exception e)
                {
                    throw new PlugInExecutionException(string.Format("The path to the Visual Studio executable '{0}' is invalid. {1}", installPath, e.Message));
                }

                result.Add(new PropertyInfo(@namespace, "path", installPath));
            }
            return result;
        }

        public override string Description
        {
            // `Version` formats as the enum member name, for example "Path to VS2010's
            // devenv.com".
            get { return String.Format("Path to {0}'s devenv.com", Version); }
        }

        private string GetInstallPath(VisualStudioVersion version)
        {
            var ver = string.Empty;
            // Any version that is not listed maps to an empty string, and the method then returns
            // null.
            switch (version)
            {
                case VisualStudioVersion.VS2002:
                    ver = "7.0";
                    break;
                case VisualStudioVersion.VS2003:
                    ver = "7.1";
                    break;
                case VisualStudioVersion.VS2005:
                    ver = "8.0";
                    break;
                case VisualStudioVersion.VS2008:
                    ver = "9.0";
                    break;
                case VisualStudioVersion.VS2010:
                    ver = "10.0";
                    break;
                case VisualStudioVersion.VS2012:
                    ver = "11.0";
                    break;
                case VisualStudioVersion.VS2013:
                    ver = "12.0";
                    break;
                default:
                    break;
            }

            if (string.IsNullOrEmpty(ver))
            {
                return null;
            }

            // For example, VS2010 in a 64-bit process gives
            // `SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0`.
            var basePath = (Environment.Is64BitProcess ? baseRegPathx64 : baseRegPathx86) + ver;

            // This comparison depends on the enum's member order putting VS2008 and later versions
            // after the older ones.
            if (version >= VisualStudioVersion.VS2008)
            {
                var reg = Registry.LocalMachine;
                // Following the same example, this opens `...\10.0\Setup`. The search returns as
                // soon as any subkey, such as "VC#", matches the list.
                var main = reg.OpenSubKey(basePath + @"\Setup");

                if (main != null)
                {
                    var names = main.GetSubKeyNames();
                    main.Close();

                    foreach (string nm in names)
                    {
                        if (keyNames.Contains(nm))
                        {
                            basePath = (Environment.Is64BitProcess ? baseRegPathx64 : baseRegPathx86) + ver;
                            // `InstallDir` is read from the version key, not from `Setup`. The `as
                            // string` cast turns a missing or non-string value into null.
                            var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + basePath, "InstallDir", null) as string;
                            return value;
                        }
                    }
                }

                reg.Close();
                // When `Setup` is missing or has none of the listed subkeys, the version counts as
                // not installed.
                return null;
            }
            
            // Versions before VS2008 skip the `Setup` check and report `InstallDir` whenever it
            // exists.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + basePath, "InstallDir", null) as string;
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new VisualStudioDescriptor(@namespace, this);
        }
    }

    public class VisualStudioDescriptor : PropertyCollectorDescriptor<VisualStudioPlugIn>
    {
        public VisualStudioDescriptor(string @namespace, VisualStudioPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new VisualStudioDescriptor(n, p))
        {
        }
    }
}

/*
 * Supplies the version-specific values that VisualStudioPluginBase reads: a display name, a
 * version key, the executable file name and whether the version comes before VS2008. Version is
 * the only state, and each override reads it on every access, so changing Version changes all four
 * values together. GetDescriptor wraps the plug-in in an MSTestDescriptor, whose factory lambda
 * lets the descriptor base build a new one for another namespace and plug-in.
 */
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;

using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    /// <summary>
    /// Finds the mstest.exe folder for one Visual Studio version through the shared base class.
    /// </summary>
    [Serializable]
    [PlugIn("Compilers", "MSTest")]
    [PlugInCategoryDescription("Options", "Gets the paths for the specified version of MSTest.")]
    public class MSTestPlugIn : VisualStudioPluginBase
    {
        /// <summary>
        /// The MSTest version that is currently available.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Options", "Version", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(MSTestVersion.VS2019))]
        public MSTestVersion Version { get; set; }

        /// <summary>
        /// Relies on the enum values being declared in release order.
        /// </summary>
        protected override bool PreVs2008 => this.Version < MSTestVersion.VS2008;

        /// <summary>
        /// This is the enum member's name, so VS2019 gives "VS2019" here while VersionKey gives
        /// "16.0".
        /// </summary>
        protected override string VersionName => Version.ToString();

        /// <summary>
        /// Maps the version to its registry key name; a value not listed gives an empty string.
        /// </summary>
        protected override string VersionKey
        {
            get
            {
                // An unlisted value reaches the return with this empty string, so the getter never
                // throws.
                var versionKey = string.Empty;

                // The key follows the internal version number rather than the year. For example,
                // VS2012 gives "11.0", VS2015 gives "14.0" and VS2022 gives "17.0".
                switch (this.Version)
                {
                    case MSTestVersion.VS2005:
                        versionKey = "8.0";
                        break;
                    case MSTestVersion.VS2008:
                        versionKey = "9.0";
                        break;
                    case MSTestVersion.VS2010:
                        versionKey = "10.0";
                        break;
                    case MSTestVersion.VS2012:
                        versionKey = "11.0";
                        break;
                    case MSTestVersion.VS2013:
                        versionKey = "12.0";
                        break;
                    case MSTestVersion.VS2015:
                        versionKey = "14.0";
                        break;
                    case MSTestVersion.VS2017:
                        versionKey = "15.0";
                        break;
                    case MSTestVersion.VS2019:
                        versionKey = "16.0";
                        break;
                    case MSTestVersion.VS2022:
                        versionKey = "17.0";
                        break;
                }

                return versionKey;
            }
        }

        protected override string ExecutableFileName => "mstest.exe";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new MSTestDescriptor(@namespace, this);
        }
    }

    public class MSTestDescriptor : PropertyCollectorDescriptor<MSTestPlugIn>
    {
        public MSTestDescriptor(string @namespace, MSTestPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new MSTestDescriptor(n, p))
        {
        }
    }
}

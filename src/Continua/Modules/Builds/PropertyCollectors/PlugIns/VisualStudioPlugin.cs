/*
 * Supplies the version-specific values that VisualStudioPluginBase uses to find a chosen Visual
 * Studio release: its name, its internal major.minor key, whether it predates VS 2005 or VS 2008,
 * and the executable to look for. Version is the only stored setting and defaults to VS2019. Each
 * override is recomputed from Version on every read, so changing Version immediately changes all
 * of them. VisualStudioDescriptor wraps an instance as its descriptor.
 */
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;

using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    public class VisualStudioDescriptor : PropertyCollectorDescriptor<VisualStudioPlugIn>
    {
        public VisualStudioDescriptor(string @namespace, VisualStudioPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new VisualStudioDescriptor(n, p))
        {
        }
    }

    [Serializable]
    [PlugIn("Compilers", "VisualStudio")]
    [PlugInCategoryDescription("Options", "Gets the paths for the specified version of Visual Studio")]
    public class VisualStudioPlugIn : VisualStudioPluginBase
    {
        /// <summary>
        /// The VS version currently in use.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Options", "Version", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(VisualStudioVersion.VS2019))]
        public VisualStudioVersion Version { get; set; }

        /// <summary>
        /// The comparison uses the enum's numeric order, so VS2002, VS2003 and VS2005 count as
        /// before VS2008. Reordering the members of VisualStudioVersion would change these answers.
        /// </summary>
        protected override bool PreVs2008 => this.Version < VisualStudioVersion.VS2008;

        protected override bool PreVs2005 => this.Version < VisualStudioVersion.VS2005;

        protected override string VersionName => Version.ToString();

        /// <summary>
        /// Maps each release to its internal major version, for example VS2019 to "16.0". There is
        /// no "13.0": VS2013 is "12.0" and VS2015 is "14.0". Any enum value without a case returns
        /// an empty string.
        /// </summary>
        protected override string VersionKey
        {
            get
            {
                var versionKey = string.Empty;

                switch (Version)
                {
                    case VisualStudioVersion.VS2002:
                        versionKey = "7.0";
                        break;
                    case VisualStudioVersion.VS2003:
                        versionKey = "7.1";
                        break;
                    case VisualStudioVersion.VS2005:
                        versionKey = "8.0";
                        break;
                    case VisualStudioVersion.VS2008:
                        versionKey = "9.0";
                        break;
                    case VisualStudioVersion.VS2010:
                        versionKey = "10.0";
                        break;
                    case VisualStudioVersion.VS2012:
                        versionKey = "11.0";
                        break;
                    case VisualStudioVersion.VS2013:
                        versionKey = "12.0";
                        break;
                    case VisualStudioVersion.VS2015:
                        versionKey = "14.0";
                        break;
                    case VisualStudioVersion.VS2017:
                        versionKey = "15.0";
                        break;
                    case VisualStudioVersion.VS2019:
                        versionKey = "16.0";
                        break;
                    case VisualStudioVersion.VS2022:
                        versionKey = "17.0";
                        break;
                    case VisualStudioVersion.VS2026:
                        versionKey = "18.0";
                        break;
                }

                return versionKey;
            }
        }

        /// <summary>
        /// Names the console counterpart of devenv.exe as the file to locate.
        /// </summary>
        protected override string ExecutableFileName => "devenv.com";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new VisualStudioDescriptor(@namespace, this);
        }
    }
}

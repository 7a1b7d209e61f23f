/*
 * Reports whether the System.Web.Mvc assembly for a chosen ASP.NET MVC version can be loaded.
 * GetPropertyValues maps Version to an assembly version, builds the full strong name and tries a
 * reflection-only load. The single IsInstalled property is emitted as "true" only when the load
 * succeeds. Otherwise it is left out entirely, so its absence means either not installed or an
 * unmapped version.
 */
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Tools", "ASP.NET MVC")]
    [PlugInCategoryDescription("Tools", "Checks if the specified ASP.NET MVC version is installed")]
    public class MvcPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// The MVC version required.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Tools", "MVC Version", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public MvcVersion Version { get; set; }


        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "IsInstalled" };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();

            string versionNumber = "";

            // A Version without a case leaves versionNumber empty, so no load is attempted and the
            // list stays empty.
            switch (Version)
            {
                case MvcVersion.MVC10:
                    versionNumber = "1.0.0.0";
                    break;
                case MvcVersion.MVC20:
                    versionNumber = "2.0.0.0";
                    break;
                case MvcVersion.MVC30:
                    versionNumber = "3.0.0.0";
                    break;
                case MvcVersion.MVC40:
                    versionNumber = "4.0.0.0";
                    break;
                case MvcVersion.MVC50:
                    versionNumber = "5.0.0.0";
                    break;
            }

            if (!String.IsNullOrEmpty(versionNumber))
            {
                // Using the full strong name, with culture and public key token, means only that
                // exact version matches; for example, MVC30 requires System.Web.Mvc 3.0.0.0.
                String version = "System.Web.Mvc, Version=" + versionNumber + ", Culture=neutral, PublicKeyToken=31BF3856AD364E35";
                bool isInstalled;
                try
                {
                    // Any failure to find or load the assembly is caught and treated as not
                    // installed.
                    Assembly.ReflectionOnlyLoad(version);
                    isInstalled = true;
                }
                catch (Exception)
                {
                    isInstalled = false;
                }

                if (isInstalled)
                {

                    result.Add(new PropertyInfo(@namespace, "IsInstalled", "true"));
                }
            }        
            return result;
        }


        /// <summary>
        /// Formats the enum name, giving for example "Determines if ASP.NET MVC MVC40 is
        /// installed".
        /// </summary>
        public override string Description => String.Format("Determines if ASP.NET MVC {0} is installed", Version);

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new MvcDescriptor(@namespace, this);
        }
    }

    public class MvcDescriptor : PropertyCollectorDescriptor<MvcPlugIn>
    {
        public MvcDescriptor(string @namespace, MvcPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new MvcDescriptor(n, p))
        {
        }
    }
}

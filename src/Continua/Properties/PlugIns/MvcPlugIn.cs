/*
 * Reports whether a chosen ASP.NET MVC version is installed. It maps the selected enum to an
 * assembly version and tries a reflection-only load of `System.Web.Mvc` with that version.
 * `IsInstalled` is emitted only when the load succeeds. `MvcDescriptor` exposes the plug-in to
 * queries through the generic collector descriptor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Continua.Common.Expressions;
using Continua.Properties.PlugIns;
using Continua.Querying.Descriptors;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;

namespace Continua.Properties.PlugIns
{
    [PlugIn("Tools", "ASP.NET MVC")]
    [Serializable]
    public class MvcPlugIn : PropertyCollectorPlugIn
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Tools", "MVC Version", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter))]
        public MvcVersion Version { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new [] {"IsInstalled"};
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();

            var version = "";
            // An enum value that is not listed here leaves `version` empty, and the method then
            // returns an empty list.
            switch (Version)
            {
                case MvcVersion.MVC10:
                    version = "1.0.0.0";
                    break;
                case MvcVersion.MVC20:
                    version = "2.0.0.0";
                    break;
                case MvcVersion.MVC30:
                    version = "3.0.0.0";
                    break;
                case MvcVersion.MVC40:
                    version = "4.0.0.0";
                    break;
            }

            if(!version.IsNullOrEmpty())
            {
                // The full name fixes the version, the culture and the public key token, so only
                // that exact strong-named build matches.
                string assemblyFullName = "System.Web.Mvc, Version="+version+", Culture=neutral, PublicKeyToken=31BF3856AD364E35";

                bool found;
                try
                {
                    // Any exception, whether the assembly is not found or fails to load, counts as
                    // not installed and is swallowed. A missing install is never reported as an
                    // error.
                    Assembly.ReflectionOnlyLoad(assemblyFullName);
                    found = true;
                }
                catch (Exception)
                {
                    found = false;
                }

                // When the assembly is absent, the property is left out rather than set to
                // "false".
                if (found)
                {
                    result.Add(new PropertyInfo(@namespace, "IsInstalled", "true"));
                }
            }
            return result;
        }

        public override string Description
        {
            // This concatenates the enum member name, such as "MVC30", and not its `Description`
            // text.
            get { return "Determines if ASP.NET MVC " + Version + " is installed"; }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new MvcDescriptor(@namespace, this);
        }
    }

    public class MvcDescriptor : PropertyCollectorDescriptor<MvcPlugIn>
    {
        /// <summary>
        /// The factory lambda lets the base descriptor create further descriptors of this same
        /// type.
        /// </summary>
        public MvcDescriptor(string @namespace, MvcPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new MvcDescriptor(n, p))
        {
        }
    }
}

/*
 * Reads one registry value into at most one text property under the caller's namespace.
 * GetPropertyNames reports the single configured property name. GetPropertyValues picks the key
 * name by process bitness, calls Registry.GetValue, and returns an empty list when no key name is
 * set, the value is missing, or the key name is rejected. RegistryKeyDescriptor wraps the plug-in
 * for the descriptor hierarchy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    /// <summary>
    /// Reads one registry value into a single property, preferring the Wow64 key in a 64-bit
    /// process when one is configured.
    /// </summary>
    [Serializable]
    [PlugIn("Generic", "Registry Key Finder")]
    [PlugInCategoryDescription("Collector", "Gets a specified value from a registry key.")]
    public class RegistryKeyFinderPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// The same name is listed by GetPropertyNames and used for the emitted property, so the
        /// two always agree.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [PlugInProperty("Collector", "Property Name", IsRequired = true,
        Description = "The namespace property name which will identify this property.")]
        public string PropertyName { get; set; }

        [Required(AllowEmptyStrings = false)]
        [PlugInProperty("Registry Path", "Key Name", Description = "The registry key to search in.", IsRequired = true)]
        public string KeyName { get; set; }

        [PlugInProperty("Registry Path", "Wow64 Key Name", Description = "The registry Wow64 key to search in.")]
        public string Wow64KeyName { get; set; }

        /// <summary>
        /// Empty strings pass validation because an empty value name makes Registry.GetValue read
        /// the key's default value.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [PlugInProperty("Registry Path", "Value Name",
        Description = "The name of the value to extract from the registry key and store in the namespace. Leave empty to retrieve the default value",
        IsRequired = false)]
        public string ValueName { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            // A null name becomes an empty string, so the list always has exactly one entry and
            // the base GetPropertyTypes yields one type for it.
            return new[] { PropertyName ?? String.Empty };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();

            // With no key there is nothing to read, so an empty list is returned rather than null.
            if (String.IsNullOrEmpty(KeyName))
                return result;

            try
            {
                // The Wow64 key name only applies to a 64-bit process; a 32-bit process, or an
                // empty Wow64 name, uses KeyName.
                object value = Microsoft.Win32.Registry.GetValue(Environment.Is64BitProcess
                                                                  ? String.IsNullOrEmpty(Wow64KeyName)
                                                                        ? KeyName
                                                                        : Wow64KeyName
                                                                  : KeyName,
                                                              ValueName,
                                                              null);
                // Registry.GetValue returns null when the key or value is missing, and then no
                // property is reported.
                if (value != null)
                {
                    // The stored object is turned into text with ToString; for example, a DWORD of
                    // 1 is reported as "1".
                    result.Add(new PropertyInfo(@namespace, PropertyName, value.ToString(), ElementType.Text));
                }
            }
            catch (ArgumentException)
            {
                // Registry.GetValue throws ArgumentException when the key name does not start with
                // a recognised hive. That case is logged and gives an empty list, while any other
                // exception reaches the caller.
                Log.Write.Warning("Registry Key Finder Property Collector", string.Format("The key {0} is not a valid registry key name.", KeyName));
            }

            return result;
        }

        public override string Description
        {
            get
            {
                // An unset ValueName shows as empty quotes in this text.
                return string.Format("Gets the value of '{0}' in the registry key '{1}'.", ValueName, KeyName);
            }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new RegistryKeyDescriptor(@namespace, this);
        }

    }

    public class RegistryKeyDescriptor : PropertyCollectorDescriptor<RegistryKeyFinderPlugIn>
    {
        /// <summary>
        /// The factory lambda lets the base class build another RegistryKeyDescriptor from a
        /// namespace and a plug-in.
        /// </summary>
        public RegistryKeyDescriptor(string @namespace, RegistryKeyFinderPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new RegistryKeyDescriptor(n, p))
        {
        }
    }
}

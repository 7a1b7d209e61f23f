/*
 * Collects one environment variable, chosen by the user, as a text property named after the
 * variable. The value is read through
 * EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue at collection time, and the
 * descriptor wraps the plug-in for the namespace it is collected into.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("System", @"Environment Variable")]
    [PlugInCategoryDescription("Behaviour",
        "Gets the value of an environment variable.")]
    public class EnvironmentVariablePlugIn : PropertyCollectorPlugIn
    {
        public EnvironmentVariablePlugIn()
        {
        }

        [Required(AllowEmptyStrings = false)]
        [PlugInProperty("Behaviour", "Variable Name", IsRequired = true)]
        public string Name
        {
            get;
            set;
        }
        
        public override IEnumerable<string> GetPropertyNames()
        {
            // A null Name is reported as an empty string, so the sequence has exactly one entry.
            return new[] {Name ?? string.Empty};
        }
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var retVal = new List<PropertyInfo>();
            var val = EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue(Name);
            // A null or empty value adds nothing, so an unset variable leaves the property absent
            // rather than blank.
            if (!string.IsNullOrEmpty(val))
            {
                retVal.Add(new PropertyInfo(@namespace, Name, val, ElementType.Text, false));
            }
            return retVal;
        }
        public override string Description
        {
            get
            {
                // Name is placed between percent signs, so a Name of PATH reads as %PATH%; a null
                // Name gives %%.
                return
                    string.Format(CultureInfo.CurrentCulture, "Gets the value of the environment variable %{0}%.", Name);
            }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new EnvironmentVariableDescriptor(@namespace, this);
        }
    }

    public class EnvironmentVariableDescriptor : PropertyCollectorDescriptor<EnvironmentVariablePlugIn>
    {
        /// <summary>
        /// The lambda lets the base build further descriptors of this same type from a namespace
        /// and a plug-in.
        /// </summary>
        public EnvironmentVariableDescriptor(string @namespace, EnvironmentVariablePlugIn plugin)
            : base(@namespace, plugin, (n, p) => new EnvironmentVariableDescriptor(n, p))
        {
        }
    }
}

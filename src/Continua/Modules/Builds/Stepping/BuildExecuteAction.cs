/*
 * Base for build steps that launch an external executable. The path comes from the user-entered
 * CustomProperty when PropertyNamespace is "Custom". Otherwise it comes from the agent property
 * "$Agent.<namespace>.Path$", and GetRequirements declares the matching "<namespace>.Path"
 * requirement. Subclasses supply their default collectors and a name pattern; ArrayToString joins
 * multi-line settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Properties;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Actions;

namespace Continua.Modules.Builds.Stepping
{
    [DataContract]
    public abstract class BuildExecuteAction : ExecuteAction<IBuildSteppingContext>, IRequireable
    {
        /// <summary>
        /// Option value that switches to a user-entered path; used by the VisibilityRule and the
        /// comparisons below.
        /// </summary>
        protected const string CustomNamespace = "Custom";

        public abstract IEnumerable<PropertyCollector> GetDefaultCollectors();

        [DataMember(Order = 1)]
        [PlugInProperty("Collector", "Using", Type = PlugInPropertyType.Option, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter))]
        public virtual string PropertyNamespace { get; set;}

        /// <summary>
        /// Shown and required only while PropertyNamespace equals Custom.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, DependencyFieldName = "PropertyNamespace", DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule("PropertyNamespace", Continua.API.PlugIns.PlugInRuleOperator.EqualTo, CustomNamespace)]
        public virtual string CustomProperty { get; set; }

        public virtual string PropertyCollectorPattern
        {
            get { return "";}
        }

        /// <summary>
        /// E.g. namespace "NuGet.Default" gives the requirement "NuGet.Default.Path"; Custom gives
        /// none because the path is typed by the user.
        /// </summary>
        public virtual IEnumerable<string> GetRequirements()
        {
            if (string.Equals(CustomNamespace, PropertyNamespace))
                return new string[0];
            return new string[]{ PropertyNamespace + "." + "Path" };
        }

        /// <summary>
        /// E.g. namespace "NuGet.Default" expands the query "$Agent.NuGet.Default.Path$".
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (string.Equals(CustomNamespace, PropertyNamespace))
                return context.ExpandQueries(CustomProperty, false);
            else
                return context.ExpandQueries("$Agent." + PropertyNamespace + ".Path$", true);
        }

        /// <summary>
        /// Joins the values, expanded first unless expandQueries is false, with the separator. A
        /// result that is empty or only whitespace comes back as null, e.g. {" "} gives null while
        /// {"a","b"} with ";" gives "a;b".
        /// </summary>
        protected string ArrayToString(IBuildSteppingContext context, string[] value, string separator, bool expandQueries = true)
        {
            var values = expandQueries ? context.ExpandQueries(value, true) : value;
            var result = string.Join(separator, values);
            if (!string.IsNullOrWhiteSpace(result))
                return result;
            return null;
        }
    }
}

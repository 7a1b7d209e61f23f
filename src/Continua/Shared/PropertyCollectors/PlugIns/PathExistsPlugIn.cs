/*
 * Property collector that reports whether a configured path names an existing directory or file.
 * GetPropertyValues expands environment variables in Path and checks Directory.Exists first, then
 * File.Exists. It returns exactly one Exists property, either "True" or "False". If expansion or a
 * check throws, it logs a warning and reports "False" instead of passing the exception on.
 * PathExistsDescriptor wraps the plug-in for the descriptor hierarchy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.DataAnnotations;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Generic", "Path Exists PlugIn")]
    [PlugInCategoryDescription("Path", "Checks if the specified file or directory exists.")]
    public class PathExistsPlugIn : PropertyCollectorPlugIn
    {
        public PathExistsPlugIn()
        {
        }

        [PlugInProperty("Path", "Path", IsRequired = true, HoverInformation = "Note that environment variables e.g. %HOME% can be used and will be expanded.")]
        public string Path { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "Exists" };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();
            // This is declared outside the try so the catch can log the expanded path, or the raw
            // Path when expansion failed before assigning it.
            string expandedPath = null;
            try
            {
                expandedPath = EnvironmentVariableUtilities.ExpandEnvironmentVariables(Path);
                // The conditional operator binds more loosely than ||, so either check being true
                // gives "True".
                var boolResult = Directory.Exists(expandedPath) || File.Exists(expandedPath) ? "True" : "False";
                result.Add(new PropertyInfo(@namespace, "Exists", boolResult, ElementType.Text));
            }
            catch
            {
                // Failure is reported as a missing path, so callers cannot tell a malformed path
                // from one that does not exist, apart from this log line.
                Log.Write.Warning("Property Collectors", "Invalid path '{0}' found when getting path exists property values for property collector namespace '{1}'", expandedPath ?? Path, @namespace);
                result.Add(new PropertyInfo(@namespace, "Exists", "False", ElementType.Text));
            }

            return result;
        }

        public override string Description => "Determines if the path '" + Path + "' exists";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new PathExistsDescriptor(@namespace, this);
        }
    }

    public class PathExistsDescriptor : PropertyCollectorDescriptor<PathExistsPlugIn>
    {
        public PathExistsDescriptor(string @namespace, PathExistsPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new PathExistsDescriptor(n, p))
        {
        }
    }
}

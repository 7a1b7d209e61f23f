/*
 * Property collector that reports whether the process can create a file in a configured directory.
 * GetPropertyValues expands environment variables in Path, writes an empty file with a fresh GUID
 * name into that directory and then deletes it. It returns a single HasAccess property that is
 * "True" only when both steps succeed; any exception, including one from a bad path, becomes
 * "False" and is not passed to the caller. PathAccessDescriptor puts the plug-in into the
 * descriptor hierarchy and gives the base class a factory that builds descriptors of the same
 * kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Common.DataAnnotations;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Extensions;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Generic", "Path Access PlugIn")]
    [PlugInCategoryDescription("Path", "Checks if the process has write access to the specified path")]
    public class PathAccessPlugIn : PropertyCollectorPlugIn
    {
        public PathAccessPlugIn()
        {
        }

        [PlugInProperty("Path", "Path", IsRequired = true, HoverInformation = "Note that environment variables e.g. %HOME% can be used and will be expanded.")]
        public string Path { get; set; }

        public override IEnumerable<string> GetPropertyNames()
        {
            return new[] { "HasAccess" };
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var result = new List<PropertyInfo>();

            try
            {
                string resultPath;
                // This is declared before the inner try so the catch can log the expanded path, or
                // fall back to the raw Path when expansion itself threw.
                string expandedPath = null;
                try
                {
                    expandedPath = EnvironmentVariableUtilities.ExpandEnvironmentVariables(Path);
                    // A new GUID as the file name keeps the probe from overwriting an existing
                    // file in the directory.
                    resultPath = Alphaleonis.Win32.Filesystem.Path.Combine(expandedPath, Guid.NewGuid().ToString());
                }
                catch
                {
                    Log.Write.Warning("Property Collectors", "Invalid path '{0}' found when getting path access property values for property collector namespace '{1}'", expandedPath ?? Path, @namespace);
                    // After logging, the rethrow passes control to the outer catch, which records
                    // "False". The inner catch only adds the warning about the path.
                    throw;
                }

                File.WriteAllText(resultPath, string.Empty);
                // If the write succeeds but the delete throws, the outer catch still reports
                // "False", and the probe file may stay in place.
                File.Delete(resultPath);
                result.Add(new PropertyInfo(@namespace, "HasAccess", "True", ElementType.Text));
            }
            catch
            {
                result.Add(new PropertyInfo(@namespace, "HasAccess", "False", ElementType.Text));
            }

            return result;
        }

        public override string Description => $"Determines if the process has write access to {Path}";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new PathAccessDescriptor(@namespace, this);
        }
    }

    public class PathAccessDescriptor : PropertyCollectorDescriptor<PathAccessPlugIn>
    {
        public PathAccessDescriptor(string @namespace, PathAccessPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new PathAccessDescriptor(n, p))
        {
        }
    }
}

/*
 * Declares the default Bash collector definition, which looks for bash.exe in the directories
 * listed in the PATH variable and records its location as the Path property, run on the agent.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
    internal static class BashPropertyCollectors
    {
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            var collectors = new List<PropertyCollectorDefinition>();

            // The Guid is fixed in source, so every call returns a definition with the same
            // identity.
            collectors.Add(new PropertyCollectorDefinition(
                new Guid("{C041FCF6-950C-4B98-A005-2FEC07113705}"),
                "Bash.Default",
                "Bash Default Property Collector.",
                new PathFinderPlugIn
                {
                    Executable = "bash.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[] {"%PATH%"}
                },
                runon: PropertyCollectorRunOn.Agent
            ));

            return collectors;
        }
    }
}

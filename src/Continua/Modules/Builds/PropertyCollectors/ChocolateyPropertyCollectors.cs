/*
 * Defines two Chocolatey collector definitions that both search the PATH directories for choco.exe
 * and record the location as the Path property; one runs on build agents and the other on the
 * server.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
    internal static class ChocolateyPropertyCollectors
    {
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            var collectors = new List<PropertyCollectorDefinition>();

            collectors.Add(new PropertyCollectorDefinition(
                new Guid("{1CB70801-5349-4F34-BCE1-842E4308BAB1}"),
                "Chocolatey.Default",
                "Chocolatey Default Property Collector.",
                new PathFinderPlugIn
                {
                    Executable = "choco.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[] { "%PATH%" }
                },
                runon: PropertyCollectorRunOn.Agent
            ));

            // This entry repeats the name Chocolatey.Default and the plug-in settings of the agent
            // entry above, with a separate PathFinderPlugIn instance. Only its Guid, its
            // description and its run location, PropertyCollectorRunOn.Server, differ.
            collectors.Add(new PropertyCollectorDefinition(
                new Guid("{43E2C122-F58D-4C33-987B-F5634C83CAC3}"),
                "Chocolatey.Default",
                "Chocolatey Default Server Property Collector.",
                new PathFinderPlugIn
                {
                    Executable = "choco.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[] { "%PATH%" }
                },
                runon: PropertyCollectorRunOn.Server
            ));

            return collectors;
        }
    }
}

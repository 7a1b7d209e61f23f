/*
 * Builds the built-in Node.js property collector definitions: one pair locates Node.exe and the
 * other locates npm, using the Program Files nodejs folders and the PATH. Each pair appears once
 * for the server and once for agents, and all four share the NodeJS.Default namespace. GetDefaults
 * creates a new list and new plug-in instances on each call, so a caller can change the returned
 * objects without affecting later calls.
 */
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// Internal and static, with no fields, so it keeps no state between calls to GetDefaults.
    /// </summary>
    internal static class NodeJsPropertyCollectors
    {
        /// <summary>
        /// Returns four definitions: the first two run on the server, the last two set
        /// runOn to Agent. Each keeps its own fixed Guid, so the ids must stay stable and distinct.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            // The order of the Add calls is the order callers see. The list is handed back as an
            // IEnumerable without being copied.
            var list = new List<PropertyCollectorDefinition>();

            #region Node.js Home

            // This is the server Node.exe entry. The SearchPaths entries are %...% environment
            // variable references, listing the native and x86 Program Files nodejs folders ahead
            // of %PATH%. PropertyName Path names the property this collector fills.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{60EAF12C-FD36-478A-9FAF-04DBD964EBD5}"),
                                @namespace: "NodeJS.Default",
                description: "Default property collector for NodeJS.",
                runon: PropertyCollectorRunOn.Server,
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "Node.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\nodejs",
                            "%PROGRAMFILES(x86)%\\nodejs",
                            "%PATH%"
                        }
                }));

            // This entry differs from the Node.exe one only in its Guid, in Executable, which has
            // no .exe extension, and in PropertyName NPM. The namespace and search paths are the
            // same.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{D080B95B-99D1-486E-83F2-DBE5D48DF168}"),
                @namespace: "NodeJS.Default",
                description: "Default property collector for Node Package Manager.",
                runon: PropertyCollectorRunOn.Server,
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "npm",
                    PropertyName = "NPM",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\nodejs",
                            "%PROGRAMFILES(x86)%\\nodejs",
                            "%PATH%"
                        }
                }));

            // This is the agent copy of the Node.exe entry. Only runon and the Guid differ from
            // the server entry, so any change to its search paths has to be made in both places.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{9B5EF66F-2272-4839-A34D-B20AD80DA7CC}"),
                @namespace: "NodeJS.Default",
                description: "Default property collector for NodeJS.",
                runon: PropertyCollectorRunOn.Agent,
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "Node.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\nodejs",
                            "%PROGRAMFILES(x86)%\\nodejs",
                            "%PATH%"
                        }
                }));

            // This is the agent copy of the npm entry. It has to be kept in step with the server
            // npm entry in the same way.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{C106CA43-250F-487E-A5D7-408389002981}"),
                @namespace: "NodeJS.Default",
                description: "Default property collector for Node Package Manager.",
                runon: PropertyCollectorRunOn.Agent,
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "npm",
                    PropertyName = "NPM",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\nodejs",
                            "%PROGRAMFILES(x86)%\\nodejs",
                            "%PATH%"
                        }
                }));

            // The method always returns exactly four definitions. Nothing here checks whether the
            // executables exist.
            return list;

            #endregion Node.js Home
        }
    }
}

/*
 * Builds the default collector definitions for JRuby and MRI Ruby, each a PathFinderPlugIn that
 * looks for its executable in the same folder order and then publishes extra Install, Gem and Rake
 * properties next to the found Path. The two entries differ only in executable name, folder name,
 * namespace and Guid.
 */
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// Default property collectors for JRuby and MRI Ruby.
    /// </summary>
    internal static class RubyPropertyCollectors
    {
        /// <summary>
        /// Returns two definitions in a fixed order, JRuby first. Each Guid is hard-coded, so the
        /// ids stay stable across calls and must not collide with other default collectors. Unlike
        /// the Node.js defaults, neither entry passes runon, so where they run is left to the
        /// PropertyCollectorDefinition constructor.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            // A new list is built on every call, so no definition instance is shared between
            // callers.
            var list = new List<PropertyCollectorDefinition>();

            #region JRuby

            // Searches Program Files, then the x86 folder, then PATH. ExtraProperties add Install,
            // Gem and Rake entries beside Path; Install has an empty value after '='.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{0C2A170C-DDF0-4126-ADE8-3F6B8D515D03}"),
                @namespace: "JRuby.Runtime.Default",
                description: "JRuby Default Property Collector.",
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "JRuby.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\JRuby",
                            "%PROGRAMFILES(x86)%\\JRuby",
                            "%PATH%"
                        },
                    ExtraProperties = new[]
                    {
                        "JRuby.Runtime.Default.Install=",
                        "JRuby.Gem.Default.Path=gem.bat",
                        "JRuby.Rake.Default.Path=rake.bat",
                    }
                }));

            #endregion JRuby

            #region MRI Ruby

            // Mirrors the JRuby entry with Ruby.exe, so the two blocks should be changed together.
            list.Add(new PropertyCollectorDefinition(
                id: new Guid("{08C6F724-0E83-4AFA-A3DE-47A6AB885D2E}"),
                @namespace: "Ruby.Runtime.Default",
                description: "Ruby Default Property Collector.",
                plugIn: new PathFinderPlugIn()
                {
                    Executable = "Ruby.exe",
                    PropertyName = "Path",
                    SearchPaths = new string[]
                        {
                            "%PROGRAMFILES%\\Ruby",
                            "%PROGRAMFILES(x86)%\\Ruby",
                            "%PATH%"
                        },
                    ExtraProperties = new[]
                    {
                        "Ruby.Runtime.Default.Install=",
                        "Ruby.Gem.Default.Path=gem.bat",
                        "Ruby.Rake.Default.Path=rake.bat",
                    }
                }));

            #endregion MRI Ruby

            // The list always holds exactly two entries, and callers receive it typed only as
            // IEnumerable.
            return list;
        }
    }
}

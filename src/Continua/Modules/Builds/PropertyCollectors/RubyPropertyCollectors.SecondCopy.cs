/*
 * Supplies the built-in JRuby and Ruby property collectors. Each one pairs a fixed GUID, a name
 * and a description with a `PathFinderPlugIn` that searches for an executable and reports extra
 * properties. Both run on `PropertyCollectorRunOn.Build`.
 */
using System;
using System.Collections.Generic;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// The two entries differ only in their GUID, their prefix (JRuby or Ruby) and the executable
    /// that is searched for.
    /// </summary>
    class RubyPropertyCollectors
    {
        /// <summary>
        /// A new list is built on every call, so callers can change the result without affecting
        /// later calls.
        /// </summary>
        public static IEnumerable<PropertyCollector> GetDefaults()
        {
            // The search paths are tried from the Program Files folders, both the 64-bit and the
            // x86 one, to `%PATH%`. The extra properties are fixed "name=value" strings: the
            // Install entry has an empty value, and the Gem and Rake entries point to `gem.bat`
            // and `rake.bat`.
            return new List<PropertyCollector>
                       {
                           new PropertyCollector(new Guid("{0C2A170C-DDF0-4126-ADE8-3F6B8D515D03}"),
                                                 "JRuby.Runtime.Default", "JRuby Default Property Collector.",
                                                 new PathFinderPlugIn
                                                     {
                                                         Executable = "JRuby.exe",
                                                         PropertyName = "Path",
                                                         SearchPaths = new[] { @"%PROGRAMFILES%\JRuby", @"%PROGRAMFILES(x86)%\JRuby", "%PATH%" },
                                                         ExtraProperties = new[] { "JRuby.Runtime.Default.Install=", "JRuby.Gem.Default.Path=gem.bat", "JRuby.Rake.Default.Path=rake.bat" }
                                                     }, PropertyCollectorRunOn.Build),
                           new PropertyCollector(new Guid("{08C6F724-0E83-4AFA-A3DE-47A6AB885D2E}"),
                                                 "Ruby.Runtime.Default", "Ruby Default Property Collector.",
                                                 new PathFinderPlugIn
                                                     {
                                                         Executable = "Ruby.exe",
                                                         PropertyName = "Path",
                                                         SearchPaths = new[] { @"%PROGRAMFILES%\Ruby", @"%PROGRAMFILES(x86)%\Ruby", "%PATH%" },
                                                         ExtraProperties = new[] { "Ruby.Runtime.Default.Install=", "Ruby.Gem.Default.Path=gem.bat", "Ruby.Rake.Default.Path=rake.bat" }
                                                     }, PropertyCollectorRunOn.Build),
                       };

        }
    }
}

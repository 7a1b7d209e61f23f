/*
 * Gathers the default property collector definitions of each tool group in the builds module into
 * one new list, in the order the AddRange calls appear, and builds everything afresh on each call
 * to GetDefaults.
 */
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;

namespace Continua.Modules.Builds.PropertyCollectors
{
    public static class BuildsModulePropertyCollectorFactory
    {
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            var collectors = new List<PropertyCollectorDefinition>();

            collectors.AddRange(NodeJsPropertyCollectors.GetDefaults());
            collectors.AddRange(ChocolateyPropertyCollectors.GetDefaults());
            collectors.AddRange(MSpecPropertyCollectors.GetDefaults());
            collectors.AddRange(RubyPropertyCollectors.GetDefaults());
            collectors.AddRange(JavaPropertyCollectors.GetDefaults());
            collectors.AddRange(DelphiPropertyCollectors.GetDefaults());
            collectors.AddRange(DotNetFrameWorkPropertyCollectors.GetDefaults());
            // DotNetCorePropertyCollectors yields its items lazily, so AddRange enumerates it
            // here, and its plug-ins are created at this point.
            collectors.AddRange(DotNetCorePropertyCollectors.GetDefaults());
            collectors.AddRange(BashPropertyCollectors.GetDefaults());

            return collectors;
        }
    }
}

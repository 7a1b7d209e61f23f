/*
 * Registers the property collector plug-in types with type discovery in one fluent chain, each
 * `Register<T>()` call returning the builder for the next, so `Register()` must run before those
 * types can be discovered.
 */
using Continua.Properties.PlugIns;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Properties
{
    public static class PropertyCollectorPlugInRegistration
    {
        public static void Register()
        {
            TypeDiscovery<PropertyCollectorPlugIn>
                .Register<SelneLioPlugIn>()
                .Register<DotNetFrameworkPlugIn>()
                .Register<MSBuildPlugIn>()
                .Register<VisualStudioPlugIn>()
                .Register<MSTestPlugIn>()
                .Register<MvcPlugIn>()
                .Register<Continua.PropertyCollectors.PlugIns.ServerFileTransportPlugIn>();
        }
    }
}

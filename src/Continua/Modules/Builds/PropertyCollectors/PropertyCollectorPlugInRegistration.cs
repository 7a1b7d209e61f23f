/*
 * Registers fourteen property collector plug-in types with the shared TypeRegistry under the
 * PropertyCollectorPlugIn base type, with one Register call per type in a fixed order. Fully
 * qualified global:: names keep each reference unambiguous whatever namespaces are in scope.
 * DotNetCoreBasePlugIn is abstract and is not among the registered types; only its concrete
 * subclasses are.
 */
namespace Continua.Modules.Builds.PropertyCollectors
{
    public static class PropertyCollectorPlugInRegistration
    {
        /// <summary>
        /// Keeps no state and makes the same fourteen calls every time it runs. How a repeated
        /// registration is handled is up to TypeRegistry.
        /// </summary>
        public static void Register()
        {
            // Each line passes the concrete type only as a generic argument, so no plug-in
            // instance is created here.
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.SelneLioPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.DotNetFrameworkPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.MSBuildPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.VisualStudioPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.VSTestPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.MSTestPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.MvcPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.ServerFileTransportPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.TextPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.NumberPlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.DotNetCoreSdkPlugIn>();
            // The runtime and ASP.NET Core entries on this line and the next derive from
            // DotNetCoreBasePlugIn and share its folder scan. Adding another subclass of that base
            // means adding a matching line here.
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.DotNetCoreRuntimePlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.AspNetCoreRuntimePlugIn>();
            global::Continua.Shared.Extensibility.TypeRegistry<global::Continua.Shared.PropertyCollectors.PlugIns.PropertyCollectorPlugIn>.Register<global::Continua.Modules.Builds.PropertyCollectors.PlugIns.WindowsDesktopRuntimePlugIn>();
        }
    }
}

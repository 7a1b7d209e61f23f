/*
 * Registers three concrete plug-in types with TypeRegistry<PropertyCollectorPlugIn> in one static
 * call, Register, which takes no input and keeps no state.
 */
using Continua.Shared.Extensibility;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.Agent
{
    internal static class AgentTypeRegistryRegister
    {
        public static void Register()
        {
            TypeRegistry<PropertyCollectorPlugIn>.Register<OperatingSystemPlugin>();
            TypeRegistry<PropertyCollectorPlugIn>.Register<EnvironmentVariablesPlugIn>();
            TypeRegistry<PropertyCollectorPlugIn>.Register<LocalDataFolderDetailsPlugin>();
        }
    }
}

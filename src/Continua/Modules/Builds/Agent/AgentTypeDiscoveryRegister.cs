/*
 * Registers two plug-in types, OperatingSystemPlugin and EnvironmentVariablesPlugIn, with
 * TypeDiscovery for PropertyCollectorPlugIn, through one static Register method.
 */
using Continua.Shared.Extensibility;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.Agent
{
    internal static class AgentTypeDiscoveryRegister
    {
        public static void Register()
        {
            TypeDiscovery<PropertyCollectorPlugIn>.Register<OperatingSystemPlugin>();
            TypeDiscovery<PropertyCollectorPlugIn>.Register<EnvironmentVariablesPlugIn>();
        }
    }
}

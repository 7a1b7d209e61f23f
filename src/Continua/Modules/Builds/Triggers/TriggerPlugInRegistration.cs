/*
 * Adds seven trigger plug-in types to TypeRegistry<TriggerPlugIn>, one by one, in a single static
 * Register call; no other work is done here.
 */
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Triggers
{
    public static class TriggerPlugInRegistration
    {
        public static void Register()
        {
            TypeRegistry<TriggerPlugIn>.Register<BuildCompletedTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<DailyTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<MonthlyTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<OnceOffTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<PeriodicTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<RepositoryTriggerPlugIn>();
            TypeRegistry<TriggerPlugIn>.Register<WeeklyTriggerPlugIn>();
        }
    }
}

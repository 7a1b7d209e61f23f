/*
 * Registers the build action types with the type discovery registry, adds one redirect so a legacy
 * serialized name still maps to StopAction, then hands the discovered action types to the action
 * serializer. Order matters: discovery registrations come first, so the lookup at the end can
 * return them and each can be registered as a known type for serialization.
 */
using Continua.Common.Stepping;
using Continua.Modules.Builds.Stepping.Actions;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Stepping
{
    public static class ActionRegistration
    {
        /// <summary>
        /// Adding a new action type takes one Register call in this list; the loop below then
        /// registers it with the serializer with no further edits.
        /// </summary>
        public static void Register()
        {
            TypeDiscovery<Action>.Register<AntAction>();
            TypeDiscovery<Action>.Register<AssemblyInfoUpdaterAction>();
            TypeDiscovery<Action>.Register<CreateDirectoryAction>();
            TypeDiscovery<Action>.Register<DeleteDirectoryAction>();
            TypeDiscovery<Action>.Register<DUnitAction>();
            TypeDiscovery<Action>.Register<ExecuteProgramAction>();
            TypeDiscovery<Action>.Register<ExistsAction>();
            TypeDiscovery<Action>.Register<FileCopyAction>();
            TypeDiscovery<Action>.Register<FileDeleteAction>();
            TypeDiscovery<Action>.Register<FileMoveAction>();
            TypeDiscovery<Action>.Register<FileRenameAction>();
            TypeDiscovery<Action>.Register<SelneLioAction>();
            TypeDiscovery<Action>.Register<ImportNUnitTestsAction>();
            TypeDiscovery<Action>.Register<ImportJUnitTestsAction>();
            TypeDiscovery<Action>.Register<MSBuildAction>();
            TypeDiscovery<Action>.Register<MSTestAction>();
            TypeDiscovery<Action>.Register<NAntAction>();
            TypeDiscovery<Action>.Register<NCoverAction>();
            TypeDiscovery<Action>.Register<OpenCoverAction>();
            TypeDiscovery<Action>.Register<ReportGeneratorAction>();
            TypeDiscovery<Action>.Register<NCoverReportingAction>();
            TypeDiscovery<Action>.Register<NuGetDeleteAction>();
            TypeDiscovery<Action>.Register<NuGetInstallAction>();
            TypeDiscovery<Action>.Register<NuGetPackAction>();
            TypeDiscovery<Action>.Register<NuGetPushAction>();
            TypeDiscovery<Action>.Register<NuGetSpecAction>();
            TypeDiscovery<Action>.Register<NuGetUpdateAction>();
            TypeDiscovery<Action>.Register<NuGetRestoreAction>();
            TypeDiscovery<Action>.Register<NUnitAction>();
            TypeDiscovery<Action>.Register<PowerShellAction>();
            TypeDiscovery<Action>.Register<RunDosCommandAction>();
            TypeDiscovery<Action>.Register<SevenZipCreateAction>();
            TypeDiscovery<Action>.Register<SevenZipExtractAction>();
            TypeDiscovery<Action>.Register<StopAction>();
            TypeDiscovery<Action>.Register<TagBuildAction>();
            TypeDiscovery<Action>.Register<SetBuildVersionAction>();
            TypeDiscovery<Action>.Register<VisualStudioAction>();
            TypeDiscovery<Action>.Register<WebConfigTransformAction>();
            TypeDiscovery<Action>.Register<XUnitAction>();
            TypeDiscovery<Action>.Register<GitHubStatusAction>();
            TypeDiscovery<Action>.Register<PinBuildAction>();
            TypeDiscovery<Action>.Register<RakeAction>();

            //for backwards compatibility
            ActionSerializer.Redirect<StopAction>("Continua", "Continua.Stepping.Actions.StopAction");

            // The lookup runs after all Register calls above, so it can see every type added in
            // this method; a type registered with discovery after Register has finished would not
            // be passed to the serializer by this loop.
            var actions = TypeDiscovery<Action>.GetTypes(typeof(Action));
            foreach (var action in actions)
            {
                // Each discovered type is registered so that stored steps naming it can be read
                // back and written out.
                ActionSerializer.RegisterKnownActionType(action);
            }
        }
    }
}

/*
 * Fills the static action type registry with the build actions, then walks everything in that
 * registry to tell the serializer about each type. A type is redirected from its stored assembly
 * name to where it is built now when its namespace starts with the actions namespace but its
 * assembly has a different name. The registry is the only state the two phases share, so the walk
 * sees just the types added before it runs: those listed here and any added earlier by other code.
 * The explicit StopAction redirect runs before the walk, so that old name is mapped no matter what
 * the walk does.
 */
using System;
using Continua.Shared.Extensibility;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Actions.BowerActions;
using Continua.Modules.Builds.Actions.Cargo;
using Continua.Modules.Builds.Actions.Deployment.Azure.Function;
using Continua.Modules.Builds.Actions.Deployment.Azure.ResourceGroup;
using Continua.Modules.Builds.Actions.Deployment.Azure.ServicePlan;
using Continua.Modules.Builds.Actions.Deployment.Azure.Storage;
using Continua.Modules.Builds.Actions.Deployment.Azure.Storage.Blob;
using Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File;
using Continua.Modules.Builds.Actions.Deployment.Azure.WebApp;
using Continua.Modules.Builds.Actions.Deployment.FileTransfer;
using Continua.Modules.Builds.Actions.Docker;
using Continua.Modules.Builds.Actions.Maven;
using Continua.Modules.Builds.Actions.NPMActions;
using Continua.Modules.Builds.Actions.SQLPackage;
using Continua.Modules.Builds.Actions.SSH;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Registers every build action with the action type registry, then hands every registered
    /// action type, the stepping engine's own included, to the serializer, so that a stage's JSON
    /// deserialises to the action rather than to a placeholder. Run it after the stepping engine's
    /// registration and before any stage is serialised or deserialised.
    /// </summary>
    public static class ActionRegistration
    {
        /// <summary>
        /// This one string serves as two things in the loop: a namespace prefix, matched ordinally
        /// and case-sensitively, and an exact assembly name. It is also the assembly name passed to
        /// every generic redirect.
        /// </summary>
        private const string OriginalAssemblyName = "Continua.Modules.Builds.Actions";

        /// <summary>
        /// The order inside is fixed by data flow: the Register calls must come before the loop,
        /// because the loop reads the registry rather than this list, and a type registered after
        /// the loop is never handed to the serializer.
        /// </summary>
        public static void Register()
        {
            // The list is in ordinal order of type name, with capitals before lower case, so
            // MSTestAction comes before MavenAction and SSHRunScriptAction before SelneLioAction.
            // A new action added elsewhere in the list still works, but it is easiest to check for
            // gaps when that order is kept.
            TypeRegistry<Action>.Register<AzureControlWebAppAction>();
            TypeRegistry<Action>.Register<AzureCreateAppServicePlanAction>();
            TypeRegistry<Action>.Register<AzureCreateDirectoryAction>();
            TypeRegistry<Action>.Register<AzureCreateFileShareAction>();
            TypeRegistry<Action>.Register<AzureCreateFunctionAction>();
            TypeRegistry<Action>.Register<AzureCreateResourceGroupAction>();
            TypeRegistry<Action>.Register<AzureCreateStorageAccountAction>();
            TypeRegistry<Action>.Register<AzureCreateStorageContainerAction>();
            TypeRegistry<Action>.Register<AzureCreateWebAppAction>();
            TypeRegistry<Action>.Register<AzureDeleteAppServicePlanAction>();
            TypeRegistry<Action>.Register<AzureDeleteBlobAction>();
            TypeRegistry<Action>.Register<AzureDeleteDirectoryAction>();
            TypeRegistry<Action>.Register<AzureDeleteFileAction>();
            TypeRegistry<Action>.Register<AzureDeleteFileShareAction>();
            TypeRegistry<Action>.Register<AzureDeleteFunctionAction>();
            TypeRegistry<Action>.Register<AzureDeleteResourceGroupAction>();
            TypeRegistry<Action>.Register<AzureDeleteStorageAccountAction>();
            TypeRegistry<Action>.Register<AzureDeleteStorageContainerAction>();
            TypeRegistry<Action>.Register<AzureDeleteWebAppAction>();
            TypeRegistry<Action>.Register<AzureDeployFunctionAction>();
            TypeRegistry<Action>.Register<AzureDeployWebAppAction>();
            TypeRegistry<Action>.Register<AzureGetStorageAccountKeysAction>();
            TypeRegistry<Action>.Register<AzureUploadBlobAction>();
            TypeRegistry<Action>.Register<AzureUploadFileAction>();
            TypeRegistry<Action>.Register<AzureUploadWebAppAction>();
            TypeRegistry<Action>.Register<BowerInstallAction>();
            TypeRegistry<Action>.Register<BowerUpdateAction>();
            TypeRegistry<Action>.Register<CakeAction>();
            TypeRegistry<Action>.Register<CargoBuildAction>();
            TypeRegistry<Action>.Register<CargoCheckAction>();
            TypeRegistry<Action>.Register<CargoClippyAction>();
            TypeRegistry<Action>.Register<CargoFmtAction>();
            TypeRegistry<Action>.Register<CargoTestAction>();
            // The Docker, Maven, Cargo, SSH, SQLPackage, Bower, NPM, FileTransfer and Azure types
            // resolve through the using directives at the top of the file. A new action from
            // another namespace needs its own using or a qualified name here.
            TypeRegistry<Action>.Register<DockerBuildAction>();
            TypeRegistry<Action>.Register<DockerCommandAction>();
            TypeRegistry<Action>.Register<DockerCommitAction>();
            TypeRegistry<Action>.Register<DockerInspectAction>();
            TypeRegistry<Action>.Register<DockerPullAction>();
            TypeRegistry<Action>.Register<DockerPushAction>();
            TypeRegistry<Action>.Register<DotNetAddAction>();
            TypeRegistry<Action>.Register<DotNetBuildAction>();
            TypeRegistry<Action>.Register<DotNetNewAction>();
            TypeRegistry<Action>.Register<DotNetPackAction>();
            TypeRegistry<Action>.Register<DotNetPublishAction>();
            TypeRegistry<Action>.Register<DotNetRemoveAction>();
            TypeRegistry<Action>.Register<DotNetRestoreAction>();
            TypeRegistry<Action>.Register<DotNetRunAction>();
            TypeRegistry<Action>.Register<DotNetTestAction>();
            TypeRegistry<Action>.Register<DotNetToolRestoreAction>();
            TypeRegistry<Action>.Register<ExistsAction>();
            TypeRegistry<Action>.Register<ExtentReportAction>();
            TypeRegistry<Action>.Register<FakeAction>();
            TypeRegistry<Action>.Register<FileCopyAction>();
            TypeRegistry<Action>.Register<FileDeleteAction>();
            TypeRegistry<Action>.Register<FileMoveAction>();
            TypeRegistry<Action>.Register<FileRenameAction>();
            TypeRegistry<Action>.Register<FileTransferAction>();
            TypeRegistry<Action>.Register<GitHubStatusAction>();
            TypeRegistry<Action>.Register<ImportJUnitTestsAction>();
            TypeRegistry<Action>.Register<ImportMSTestTestsAction>();
            TypeRegistry<Action>.Register<ImportNUnitTestsAction>();
            TypeRegistry<Action>.Register<ImportXUnitTestsAction>();
            TypeRegistry<Action>.Register<KarmaAction>();
            TypeRegistry<Action>.Register<MSBuildAction>();
            TypeRegistry<Action>.Register<MSTestAction>();
            TypeRegistry<Action>.Register<MavenAction>();
            TypeRegistry<Action>.Register<MochaAction>();
            TypeRegistry<Action>.Register<NAntAction>();
            TypeRegistry<Action>.Register<NCoverAction>();
            TypeRegistry<Action>.Register<NCoverReportingAction>();
            TypeRegistry<Action>.Register<NPMInstallAction>();
            TypeRegistry<Action>.Register<NPMRunScriptAction>();
            TypeRegistry<Action>.Register<NUnitAction>();
            TypeRegistry<Action>.Register<NewmanAction>();
            TypeRegistry<Action>.Register<NuGetDeleteAction>();
            TypeRegistry<Action>.Register<NuGetInstallAction>();
            TypeRegistry<Action>.Register<NuGetPackAction>();
            TypeRegistry<Action>.Register<NuGetPushAction>();
            TypeRegistry<Action>.Register<NuGetRestoreAction>();
            TypeRegistry<Action>.Register<NuGetSignAction>();
            TypeRegistry<Action>.Register<NuGetSpecAction>();
            TypeRegistry<Action>.Register<NuGetUpdateAction>();
            TypeRegistry<Action>.Register<OctoPackAction>();
            TypeRegistry<Action>.Register<OctoPushAction>();
            TypeRegistry<Action>.Register<OpenCoverAction>();
            TypeRegistry<Action>.Register<PinBuildAction>();
            TypeRegistry<Action>.Register<PipDownloadAction>();
            TypeRegistry<Action>.Register<PipInstallAction>();
            TypeRegistry<Action>.Register<PipWheelAction>();
            TypeRegistry<Action>.Register<PowerShellAction>();
            TypeRegistry<Action>.Register<PyTestAction>();
            TypeRegistry<Action>.Register<PythonAction>();
            TypeRegistry<Action>.Register<PythonVirtualenvAction>();
            TypeRegistry<Action>.Register<RakeAction>();
            TypeRegistry<Action>.Register<RemoveBuildTagAction>();
            TypeRegistry<Action>.Register<RenameDirectoryAction>();
            TypeRegistry<Action>.Register<ReportGeneratorAction>();
            TypeRegistry<Action>.Register<RunDosCommandAction>();
            TypeRegistry<Action>.Register<SSHRunScriptAction>();
            TypeRegistry<Action>.Register<SelneLioAction>();
            TypeRegistry<Action>.Register<SetBuildVersionAction>();
            TypeRegistry<Action>.Register<SevenZipCreateAction>();
            TypeRegistry<Action>.Register<SevenZipExtractAction>();
            TypeRegistry<Action>.Register<SignotaurRotateKeysAction>();
            TypeRegistry<Action>.Register<SignotaurSignAction>();
            TypeRegistry<Action>.Register<SignotaurTimestampAction>();
            TypeRegistry<Action>.Register<SignotaurUpdateAction>();
            TypeRegistry<Action>.Register<SignotaurVerifyAction>();
            TypeRegistry<Action>.Register<SqlPackageExportAction>();
            TypeRegistry<Action>.Register<SqlPackageExtractAction>();
            TypeRegistry<Action>.Register<SqlPackageImportAction>();
            TypeRegistry<Action>.Register<SqlPackagePublishAction>();
            TypeRegistry<Action>.Register<SqlPackageScriptAction>();
            // StopAction is the one type that also gets an explicit redirect, from its name in the
            // "Continua" assembly, straight after this list. If its namespace also starts with the
            // actions prefix, the loop adds a second mapping for it.
            TypeRegistry<Action>.Register<StopAction>();
            TypeRegistry<Action>.Register<TagBuildAction>();
            TypeRegistry<Action>.Register<TransformConfigFileAction>();
            TypeRegistry<Action>.Register<UnpinBuildAction>();
            TypeRegistry<Action>.Register<VSTestAction>();
            TypeRegistry<Action>.Register<VisualStudioAction>();
            TypeRegistry<Action>.Register<WebConfigTransformAction>();
            TypeRegistry<Action>.Register<XUnitAction>();

            // For backwards compatibility.
            ActionSerializer.Redirect<StopAction>("Continua", "Continua.Stepping.Actions.StopAction");

            // Stages stored by the product name these actions in their own assembly,
            // Continua.Modules.Builds.Actions; here they are built into another one, so that name is
            // redirected to the built type.
            var redirect = typeof(ActionSerializer).GetMethod(nameof(ActionSerializer.Redirect));
            // GetTypes is read once, after every Register call above, so the loop covers these
            // types together with any that were already in the registry when Register was entered.
            foreach (var actionType in TypeRegistry<Action>.GetTypes())
            {
                // Every type the registry returns is made known to the serializer, whether or not
                // it matches the redirect test below. Types from other namespaces get only this
                // registration.
                ActionSerializer.RegisterKnownActionType(actionType);

                // The null check matters because a type in the global namespace has a null
                // Namespace, and calling StartsWith on it would throw. Example: a type in
                // Continua.Modules.Builds.Actions.Docker built into an assembly named
                // "Continua.Modules.Builds" passes both tests and is redirected. A type in
                // Continua.Stepping.Common fails the namespace test. A type whose assembly is
                // named exactly Continua.Modules.Builds.Actions fails the assembly test.
                if (actionType.Namespace != null && actionType.Namespace.StartsWith(OriginalAssemblyName, StringComparison.Ordinal) &&
                    actionType.Assembly.GetName().Name != OriginalAssemblyName)
                {
                    // Redirect takes the action type as a generic argument, and that type is known
                    // here only at run time. So the method found before the loop is closed over
                    // actionType and invoked statically, with a null target. The arguments have
                    // the same shape as the explicit StopAction call: the stored assembly name and
                    // the stored full type name. Because the namespace is unchanged, the type's
                    // current FullName doubles as its stored name. Any exception that Redirect
                    // throws reaches the caller wrapped in a TargetInvocationException.
                    redirect.MakeGenericMethod(actionType).Invoke(null, new object[] { OriginalAssemblyName, actionType.FullName });
                }
            }
        }
    }
}

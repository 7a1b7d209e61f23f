/*
 * Builds the command line for "npm install" from the target directory, the package definition and
 * the save options. It wraps that line in cmd.exe /c. Before the run, the npm project config file
 * is updated, and execution stops if that update fails. After the run, the file is cleared before
 * the base class's after-execute step.
 */
using System.Runtime.Serialization;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.NPMActions
{
    /// <summary>
    /// Runs "npm install" in the target directory; the Karma, Mocha and Newman actions run it
    /// first to install their packages.
    /// </summary>
    [DataContract]
    public class NPMInstallAction : NPMActionBaseWithRegistry
    {
        [DataMember(Order = 1)]
        public string TargetDirectory { get; set; }

        [DataMember(Order = 2)]
        public NPMPackageLocationType PackageLocationType { get; set; }

        [DataMember(Order = 3)]
        public string PackageDefinition { get; set; }

        [DataMember(Order = 4)]
        public bool SaveAsDependency { get; set; }

        [DataMember(Order = 5)]
        public NPMSaveAsDependencyLocation SaveAsDependencyLocation { get; set; }

        /// <summary>
        /// Expands the target directory, then anchors it to the workspace; npm runs in that
        /// directory, so it installs into that folder.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.AnchorPathToWorkspace(context.ExpandSafeString(TargetDirectory, "Target Directory"));
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var npmArgs = new ProcessArguments();
            npmArgs.Add(GetCommandPath(context), QuoteType.AutoDouble);
            npmArgs.Add("install", QuoteType.None);

            // A directory or file package is a path, anchored to the workspace; a URL or a package
            // definition (one or more names with optional versions) is passed as it is.
            var package = context.ExpandSafeString(PackageDefinition, "Package");
            if (!string.IsNullOrWhiteSpace(package))
            {
                if (PackageLocationType == NPMPackageLocationType.Directory || PackageLocationType == NPMPackageLocationType.File)
                {
                    npmArgs.Add(context.AnchorPathToWorkspace(package.Trim()), QuoteType.AutoDouble);
                }
                else
                {
                    npmArgs.Add(package.Trim(), QuoteType.None);
                }
            }

            // Any location other than dev or optional falls to the default branch and adds
            // --save-prod; without SaveAsDependency, --no-save leaves package.json unchanged.
            if (SaveAsDependency)
            {
                switch (SaveAsDependencyLocation)
                {
                    case NPMSaveAsDependencyLocation.SaveInDevDependencies:
                        npmArgs.Add("--save-dev", QuoteType.None);
                        break;
                    case NPMSaveAsDependencyLocation.SaveInOptionalDependencies:
                        npmArgs.Add("--save-optional", QuoteType.None);
                        break;
                    default:
                        npmArgs.Add("--save-prod", QuoteType.None);
                        break;
                }
            }
            else
            {
                npmArgs.Add("--no-save", QuoteType.None);
            }

            // Global arguments are appended after the install arguments and save flags.
            AddGlobalCommandLineArguments(context, npmArgs);

            // npm is a .cmd file, so the whole npm command line is run through cmd.exe.
            var cmd = new ProcessArguments();
            // For package lodash with saving off, the inner line is "<command path> install lodash
            // --no-save" plus any global arguments, and that whole line becomes the double-quoted
            // value of /c.
            cmd.AddWithValue("/c", npmArgs.ToString(), QuoteType.Double);
            return cmd;
        }

        /// <summary>
        /// If the config update returns false, the action stops here and the base pre-execute step
        /// never runs.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            if (!UpdateNpmProjectConfigFile(context))
                return false;

            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// The config file is cleared first, and its result does not decide what this method
        /// returns.
        /// </summary>
        protected override bool OnAfterExecute(IBuildSteppingContext context)
        {
            ClearNpmProjectConfigFile(context);

            return base.OnAfterExecute(context);
        }

        public override bool Validate(IExpansionContext context)
        {
            // A blank or whitespace-only target directory fails validation before the base checks
            // run.
            if (string.IsNullOrWhiteSpace(TargetDirectory))
            {
                throw new ValidationException("Target Directory is required");
            }

            return base.Validate(context);
        }
    }
}

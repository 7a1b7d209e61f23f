/*
 * Declares the builds permissions as string constants, each with a display label and an Order from
 * 1 to 10, grouped under the Builds category.
 */
using Continua.Membership;

namespace Continua.Modules.Builds
{
    public class BuildsPermissionSet : PermissionSet
    {
        /// <summary>
        /// Every value here starts with "Builds.", so the "Builds.*" include on ManageCIServer in
        /// CIServerPermissionSet covers all ten.
        /// </summary>
        [PermissionInfo("Start Build", Order = 1)]
        public const string Start = "Builds.Start";
        [PermissionInfo("Stop Build", Order = 2)]
        public const string Stop = "Builds.Stop";
        [PermissionInfo("Promote Stage", Order = 3)]
        public const string PromoteStage = "Builds.PromoteStage";
        [PermissionInfo("Skip Conditions", Order = 4)]
        public const string SkipConditions = "Builds.SkipConditions";
        [PermissionInfo("View/Download Artifacts", Order = 5)]
        public const string ViewArtifacts = "Builds.ViewArtifacts";
        [PermissionInfo("Pin/Unpin Build", Order = 6)]
        public const string Pin = "Builds.Pin";
        [PermissionInfo("Add Comment", Order = 7)]
        public const string Comment = "Builds.Comment";
        [PermissionInfo("Tag Builds", Order = 8)]
        public const string Tag = "Builds.Tag";
        [PermissionInfo("Delete Builds", Order = 9)]
        public const string Delete = "Builds.Delete";
        [PermissionInfo("Check Repositories", Order = 10)]
        public const string CheckRepositories = "Builds.CheckRepositories";

        /// <summary>
        /// The category name matches the prefix of the constant values.
        /// </summary>
        public override string Category => "Builds";
    }
}

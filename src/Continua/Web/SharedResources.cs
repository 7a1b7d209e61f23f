/*
 * Fixed English messages for a user who may not see a build's artifacts or unit tests, or may not
 * edit the build. Being const, their text is copied into each caller when it is compiled.
 */
namespace Continua.Web
{
    /// <summary>
    /// Texts shared by the pages.
    /// </summary>
    public static class SharedResources
    {
        public const string Shared_Common_ActionPermissionsMessage_SeeArtifacts = "You do not have permission to see the artifacts of this build.";

        public const string Shared_Common_ActionPermissionsMessage_SeeBuildUnitTests = "You do not have permission to see the unit tests of this build.";

        public const string Shared_Common_ActionPermissionsMessage_EditBuild = "You do not have permission to edit this build.";
    }
}

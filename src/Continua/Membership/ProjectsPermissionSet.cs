namespace Continua.Membership
{
    /// <summary>
    /// The permissions on a project, granted on the project or on the server as a whole.
    /// </summary>
    public class ProjectsPermissionSet : PermissionSet
    {
        [PermissionInfo("Project Administrator", Includes = Edit + "," + View + ",Configurations.*,Builds.*", Order = 1)]
        public const string Administrator = "Projects.Administrator";

        [PermissionInfo("View Project", Order = 2)]
        public const string View = "Projects.View";

        [PermissionInfo("Edit Project", Includes = View, Order = 3)]
        public const string Edit = "Projects.Edit";

        [PermissionInfo("Create Project", Order = 4)]
        public const string Create = "Projects.Create";

        public override string Category => "Projects";
    }
}

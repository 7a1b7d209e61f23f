namespace Continua.Shared.Constants.Database
{
    public static class ColumnNames
    {
        public const string BuildId = "buildid";
        public const string StageId = "stageid";
        public const string Created = "created";
        public const string ChannelOrRoom = "channelorroom";
    }

    /// <summary>
    /// Column names for access control entry permissions: a row pairs an entry id with a permission
    /// and an assignment type.
    /// </summary>
    public static class ACLEntryPermission
    {
        public const string AccessControlListEntryId = "accesscontrollistentryid";
        public const string Permission = "permission";
        public const string AssignmentType = "assignmenttype";
    }

    public static class RolePermission
    {
        public const string RoleId = "roleid";
        public const string Permission = "permission";
    }
}

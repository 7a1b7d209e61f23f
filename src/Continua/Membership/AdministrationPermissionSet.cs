namespace Continua.Membership
{
    /// <summary>
    /// The server administrator's permission: whoever holds it holds every permission on every
    /// securable.
    /// </summary>
    public class AdministrationPermissionSet : PermissionSet
    {
        [PermissionInfo("Administrator", Order = 0)]
        public const string Administrator = "Administration.Administrator";

        public override string Category => "Administration";
    }
}

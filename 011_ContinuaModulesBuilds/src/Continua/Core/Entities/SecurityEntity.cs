namespace Continua.Core.Entities
{
    /// <summary>
    /// A user or a group: what an access control list entry grants permissions and roles to.
    /// </summary>
    public abstract class SecurityEntity : Entity<SecurityEntity>
    {
    }
}

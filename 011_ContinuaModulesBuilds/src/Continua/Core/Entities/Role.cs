namespace Continua.Core.Entities
{
    /// <summary>
    /// A named set of permissions that an access control list entry can assign.
    /// </summary>
    public class Role : Entity<Role>
    {
        public virtual string Name { get; set; }
    }
}

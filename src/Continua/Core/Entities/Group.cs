namespace Continua.Core.Entities
{
    /// <summary>
    /// A named group of users.
    /// </summary>
    public class Group : SecurityEntity
    {
        public virtual string Name { get; set; }
    }
}

namespace Continua.Web.Models
{
    /// <summary>
    /// The TypeId of an EntityDTO, as the server's mappings set it.
    /// </summary>
    public enum EntityType
    {
        Repository = 2002
    }
}

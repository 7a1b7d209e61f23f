namespace Continua.Shared.Application.Services
{
    /// <summary>
    /// The user a WCF call was made for, as the client named it in its ContinuaUser header.
    /// </summary>
    public interface IWcfUser
    {
        string UserName { get; }
    }
}

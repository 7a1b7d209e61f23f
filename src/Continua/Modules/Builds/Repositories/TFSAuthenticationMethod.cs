namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// How the TFS helper authenticates with the server.
    /// </summary>
    public enum TFSAuthenticationMethod
    {
        WindowsAuthentication,
        BasicAuthentication,
        PersonalAccessToken
    }
}

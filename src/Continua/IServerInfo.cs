namespace Continua
{
    /// <summary>
    /// Facts about the running server: how it is reached and the repository cache settings.
    /// </summary>
    public interface IServerInfo
    {
        string HostUrl { get; }

        string HostName { get; }

        int RepoCacheCodePage { get; }

        bool RepoCacheUseUTF8 { get; }

        int RepoCacheCloneTimeoutInSeconds { get; }

        int RepoCachePullTimeoutInSeconds { get; }

        int RepoCacheExportTimeoutInSeconds { get; }
    }
}

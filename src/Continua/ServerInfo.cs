using System.Net;
using Continua.Properties;

namespace Continua
{
    /// <summary>
    /// Facts about the running server, read from the server properties (through a system session,
    /// as the server's long-lived classes hold it) and the machine. Unset, the host URL is the
    /// machine's http address and the repository cache reads Mercurial's output in code page 1252
    /// with Mercurial's own timeout.
    /// </summary>
    internal class ServerInfo : IServerInfo
    {
        private const string RepositoryCacheNamespace = "Server.RepositoryCache";
        private const int DefaultCodePage = 1252;
        private const int DefaultTimeoutInSeconds = 3600;

        private readonly ISessionFactory _sessionFactory;

        public ServerInfo(ISessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        public string HostUrl => Read("Server", "HostUrl") ?? "http://" + HostName;

        public string HostName => Dns.GetHostName();

        public int RepoCacheCodePage => ReadInt("CodePage", DefaultCodePage);

        public bool RepoCacheUseUTF8 => bool.TryParse(Read(RepositoryCacheNamespace, "UseUTF8"), out var useUtf8) && useUtf8;

        public int RepoCacheCloneTimeoutInSeconds => ReadInt("CloneTimeoutInSeconds", DefaultTimeoutInSeconds);

        public int RepoCachePullTimeoutInSeconds => ReadInt("PullTimeoutInSeconds", DefaultTimeoutInSeconds);

        public int RepoCacheExportTimeoutInSeconds => ReadInt("ExportTimeoutInSeconds", DefaultTimeoutInSeconds);

        private int ReadInt(string name, int defaultValue)
        {
            return int.TryParse(Read(RepositoryCacheNamespace, name), out var value) && value > 0 ? value : defaultValue;
        }

        private string Read(string @namespace, string name)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var value = session.Resolve<IServerPropertyManager>().GetPropertyValue(@namespace, name);
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
        }
    }
}

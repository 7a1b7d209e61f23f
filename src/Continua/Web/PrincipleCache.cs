using System;
using System.Collections.Concurrent;

namespace Continua.Web
{
    /// <summary>
    /// The principals loaded from the server, by user name. Cleared when permissions change.
    /// </summary>
    public class PrincipleCache
    {
        private readonly ConcurrentDictionary<string, ContinuaPrincipal> _principals = new ConcurrentDictionary<string, ContinuaPrincipal>(StringComparer.OrdinalIgnoreCase);

        public static PrincipleCache Default { get; } = new PrincipleCache();

        public ContinuaPrincipal GetOrAdd(string userName, Func<string, ContinuaPrincipal> load)
        {
            return _principals.GetOrAdd(userName, load);
        }

        public void Clear()
        {
            _principals.Clear();
        }
    }
}

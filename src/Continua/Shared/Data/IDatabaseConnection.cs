/*
 * Disposable raw connection that reports its database type and runs SQL with a parameter object,
 * returning a sequence of T.
 */
using System.Collections.Generic;
using System.Data;

namespace Continua.Shared.Data
{
    public interface IDatabaseConnection : System.IDisposable
    {
        IDbConnection Connection { get; }
        DatabaseType DbType { get; }
        IEnumerable<T> Query<T>(string sql, object param);
    }
}

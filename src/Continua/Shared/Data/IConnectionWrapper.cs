/*
 * Declares a disposable holder that exposes an ADO.NET database connection.
 */
using System;
using System.Data;

namespace Continua.Shared.Data
{
    public interface IConnectionWrapper : IDisposable
    {
        IDbConnection Connection { get; }
    }
}

using System;
using Continua.Core.Entities;
using Continua.Shared.Data;

namespace Continua
{
    /// <summary>
    /// A unit of work on the server: one database transaction, the services resolved for it and
    /// the user it runs for.
    /// </summary>
    public interface ISession : IApplicationSessionContext, IDisposable
    {
        IDatabase Database { get; }

        User CurrentUser { get; }

        ISessionPrincipal Principal { get; }

        T Resolve<T>();

        T Resolve<T>(bool requireTransaction);
    }

    /// <summary>
    /// The identity a session runs as.
    /// </summary>
    public interface ISessionPrincipal
    {
        Guid Id { get; }

        string UserName { get; }
    }

    /// <summary>
    /// Opens sessions.
    /// </summary>
    public interface ISessionFactory
    {
        /// <summary>
        /// A session that runs as the system user, with every permission.
        /// </summary>
        ISession CreateSessionAsSystem();
    }
}

using System;
using System.Linq;
using Autofac;
using Continua.Core.Entities;
using Continua.Shared.Application.Services;
using Continua.Shared.Constants;
using Continua.Shared.Data;

namespace Continua
{
    /// <summary>
    /// A unit of work: the lifetime scope its services are resolved from, the database opened on
    /// first use and the user it runs for, the scope's WCF user when there is one, else the system
    /// user. Disposing the session disposes the database, and the scope when the session owns it.
    /// </summary>
    public class Session : ISession, ISessionPrincipal
    {
        private readonly ILifetimeScope _scope;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IWcfUser _wcfUser;
        private readonly object _lock = new object();
        private IDatabase _database;
        private User _currentUser;
        private bool _disposed;

        public Session(ILifetimeScope scope, IDatabaseFactory databaseFactory, IWcfUser wcfUser = null)
        {
            _scope = scope;
            _databaseFactory = databaseFactory;
            _wcfUser = wcfUser;
        }

        /// <summary>
        /// The scope begun for this session alone (see SessionFactory), disposed with it.
        /// </summary>
        internal ILifetimeScope OwnedScope { get; set; }

        public IDatabase Database
        {
            get
            {
                lock (_lock)
                {
                    if (_disposed)
                        throw new ObjectDisposedException(nameof(Session));
                    return _database ?? (_database = _databaseFactory.Open());
                }
            }
        }

        /// <summary>
        /// A WCF user is looked up by user name (an unknown name runs as the anonymous user); the
        /// system user is read from the database when it is stored there.
        /// </summary>
        public User CurrentUser
        {
            get
            {
                if (_currentUser == null)
                {
                    if (_wcfUser != null)
                    {
                        _currentUser = Database.Query<User>().FirstOrDefault(u => u.UserName == _wcfUser.UserName) ?? User.Anonymous;
                    }
                    else
                    {
                        var system = Database.Get<User>(WellKnownID.User.System) ?? new User { Id = WellKnownID.User.System, UserName = "system", FirstName = "System" };
                        system.IsSystem = true;
                        _currentUser = system;
                    }
                }
                return _currentUser;
            }
        }

        public ISessionPrincipal Principal => this;

        Guid ISessionPrincipal.Id => CurrentUser.Id;

        string ISessionPrincipal.UserName => CurrentUser.UserName;

        public T Resolve<T>()
        {
            return _scope.Resolve<T>();
        }

        /// <summary>
        /// With requireTransaction the database, and with it its transaction, is opened first.
        /// </summary>
        public T Resolve<T>(bool requireTransaction)
        {
            if (requireTransaction)
            {
                var database = Database;
            }
            return _scope.Resolve<T>();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            _database?.Dispose();
            OwnedScope?.Dispose();
        }
    }
}

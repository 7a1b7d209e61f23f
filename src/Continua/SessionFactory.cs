using Autofac;

namespace Continua
{
    /// <summary>
    /// Opens system sessions, each in its own child scope of the application's root scope.
    /// </summary>
    public class SessionFactory : ISessionFactory
    {
        private readonly ILifetimeScope _rootScope;

        public SessionFactory(ILifetimeScope rootScope)
        {
            _rootScope = rootScope;
        }

        public ISession CreateSessionAsSystem()
        {
            var scope = _rootScope.BeginLifetimeScope();
            var session = (Session)scope.Resolve<ISession>();
            session.OwnedScope = scope;
            return session;
        }
    }
}

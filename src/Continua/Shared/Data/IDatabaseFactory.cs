/*
 * Separates everyday access, opening units of work or raw connections, from one-time setup:
 * register mappings, then initialise.
 */
using Continua.Shared.Messaging;
using System.Reflection;

namespace Continua.Shared.Data
{
    public interface IDatabaseFactory
    {
        IDatabase Open();

        IDatabaseConnection NewConnection();

        DatabaseType DbType { get; }
    }

    public interface IDatabaseFactoryInit
    {
        void RegisterMappings(Assembly assembly);

        void InitialiseDatabase(EntityEventListener entityEventListener);
    }
}

/*
 * Kinds of database the factory derives from the configured NHibernate dialect.
 */
namespace Continua.Shared.Data
{
    public enum DatabaseType
    {
        SQLServer2005,
        SQLServer2008,
        SQLServer2012,
        PostgreSQL
    }
}

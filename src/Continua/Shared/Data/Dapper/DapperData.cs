/*
 * Holds a database factory and the database type read from it at construction, for subclasses to
 * use.
 */
using System.Data;

namespace Continua.Shared.Data.Dapper
{
    public class DapperData
    {
        public DapperData(IDatabaseFactory factory)
        {
            DatabaseFactory = factory;
            DbType = factory.DbType;
        }

        protected IDatabaseFactory DatabaseFactory { get; private set; }

        protected DatabaseType DbType { get; private set; }

    }
}

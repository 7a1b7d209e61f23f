/*
 * Base for data-access classes, keeping the injected database factory and reading its database
 * type once at construction.
 */
using Continua.Shared.Data;

namespace Continua.Modules.Builds.Data.Dapper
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

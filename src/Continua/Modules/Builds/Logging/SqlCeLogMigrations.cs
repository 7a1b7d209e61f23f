using System.Data.SqlServerCe;

namespace Continua.Modules.Builds.Logging
{
    /// <summary>
    /// Brings a legacy SQL Server Compact log database up to date. The legacy logs are only read
    /// now, so there is no schema change to apply: the database only has to open.
    /// </summary>
    internal class SqlCeLogMigrations
    {
        public void Upgrade(string connectionString)
        {
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                connection.Close();
            }
        }
    }
}

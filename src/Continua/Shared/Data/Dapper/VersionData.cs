using System;
using Dapper;

namespace Continua.Shared.Data.Dapper
{
    /// <summary>
    /// Keeps the applied data update versions in the core_dataupdateversion table.
    /// </summary>
    public class VersionData : DapperData, IVersionData
    {
        public VersionData(IDatabaseFactory factory) : base(factory)
        {
        }

        public bool CheckMaxDataUpdateVersion(int version)
        {
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                var maxVersion = dbConnection.Connection.ExecuteScalar<int?>("SELECT MAX(version) FROM core_dataupdateversion");
                return maxVersion.HasValue && maxVersion.Value >= version;
            }
        }

        public void InsertDataUpdateVersion(int version)
        {
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                dbConnection.Connection.Execute("INSERT INTO core_dataupdateversion (version, appliedon) VALUES (@version, @appliedOn)",
                    new { version, appliedOn = DateTime.UtcNow });
            }
        }
    }
}

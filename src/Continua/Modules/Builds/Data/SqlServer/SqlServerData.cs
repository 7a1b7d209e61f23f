/*
 * Bulk-inserts changeset files into builds_changesetfile with SqlBulkCopy when the factory's
 * connection is a SQL Server one, and does nothing otherwise. The input is split into batches of
 * up to 100000 files. Each batch is loaded into a new DataTable and sent in its own bulk copy,
 * which writes to the server every 500 rows. Files with an empty or null name are dropped, and the
 * total written count and elapsed time are logged once, after all batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

using Continua.Modules.Builds.Repositories;
using Continua.Shared.Data;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Data.SqlServer
{
    public class SqlServerData : IDatabaseSpecificData
    {
        private readonly ILogger _log;
        private readonly IDatabaseFactory _databaseFactory;

        public SqlServerData(IDatabaseFactory factory, ILogger log)
        {
            _databaseFactory = factory;
            _log = log;
        }

        public void InsertChangesetFiles(IList<SourceFile> changesetFiles)
        {
            using (IDatabaseConnection connection = _databaseFactory.NewConnection())
            {
                SqlConnection sqlConnection = connection.Connection as SqlConnection;
                // A connection of any other type inserts nothing and raises no error.
                if (sqlConnection == null)
                {
                    // Exit immediatly the database connection is not SQL Server
                    return;
                }

                Stopwatch sw = Stopwatch.StartNew();
                int inserted = 0;
                foreach (var batch in changesetFiles.Batch(100000).Select(x => x.ToList()))
                {
                    // With no column mappings set, SqlBulkCopy matches these columns to the table
                    // by position, so their order must follow the table's column order.
                    var dataTable = new DataTable();
                    dataTable.Columns.Add("Id", typeof(Guid));
                    dataTable.Columns.Add("Name");
                    dataTable.Columns.Add("RepositoryPath");
                    dataTable.Columns.Add("RelativePath");
                    dataTable.Columns.Add("Date", typeof(DateTime));
                    dataTable.Columns.Add("Version");
                    dataTable.Columns.Add("Action", typeof(int));
                    dataTable.Columns.Add("ActionName");
                    dataTable.Columns.Add("Username");
                    dataTable.Columns.Add("ChangesetId", typeof(Guid));

                    foreach (var file in batch)
                    {
                        DataRow row = dataTable.NewRow();
                        // The id is drawn before the name check, so a skipped file still uses up a
                        // Guid, but its row is never added to the table.
                        row["Id"] = ContinuaGuidGenerator.GenerateComb();
                        if (!String.IsNullOrEmpty(file.Name))
                        {
                            row["Name"] = file.Name;
                            row["RepositoryPath"] = file.RepositoryPath;
                            row["RelativePath"] = file.RelativePath;
                            row["Date"] = file.Date;
                            row["Version"] = file.Version;
                            row["Action"] = (int)file.Action;
                            row["ActionName"] = file.ActionName;
                            row["Username"] = file.Username;
                            row["ChangesetId"] = file.Changeset.Id;

                            dataTable.Rows.Add(row);

                            inserted++;
                        }
                    }

                    using (var bulkCopy = new SqlBulkCopy(sqlConnection))
                    {
                        // The timeout is in seconds: one hour for each batch.
                        bulkCopy.BulkCopyTimeout = 3600;

                        //Write to server every n rows.
                        bulkCopy.BatchSize = 500;

                        bulkCopy.DestinationTableName = "builds_changesetfile";

                        bulkCopy.WriteToServer(dataTable);
                    }
                }
                // The elapsed time and the count cover every batch; with an empty list the loop
                // never runs and a count of zero is logged.
                string message = String.Format("Time taken to insert {0} changeset files using SqlBulkCopy was {1}ms", inserted, sw.ElapsedMilliseconds);
                _log.Debug("InsertChangesetFiles", message);
            }
        }
    }
}

/*
 * Bulk-inserts changeset files into builds_changesetfile through PostgreSQL's binary COPY protocol
 * instead of saving each row through NHibernate. The connection comes from the database factory,
 * and if it is not an Npgsql connection the method does nothing, so it only acts on PostgreSQL.
 * Files with an empty or null name are skipped, and the count of written rows and the elapsed time
 * are logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Continua.Modules.Builds.Repositories;
using Continua.Shared.Data;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

using Npgsql;

namespace Continua.Modules.Builds.Data.PostgreSql
{
    public class PostgreSqlData : IDatabaseSpecificData
    {
        private readonly ILogger _log;
        private readonly IDatabaseFactory _databaseFactory;

        public PostgreSqlData(IDatabaseFactory factory, ILogger log)
        {
            _databaseFactory = factory;
            _log = log;
        }

        public void InsertChangesetFiles(IList<SourceFile> changesetFiles)
        {
            using (IDatabaseConnection connection = _databaseFactory.NewConnection())
            {
                var pgConnection = connection.Connection as NpgsqlConnection;
                // Returning here means a non-PostgreSQL connection inserts nothing and raises no
                // error.
                if (pgConnection == null)
                {
                    // Exit immediatly the database connection is not Npgsql
                    return;
                }

                Stopwatch sw = Stopwatch.StartNew();
                _log.Debug("InsertChangesetFiles", String.Format("ConnectionTimeout: {0}", pgConnection.ConnectionTimeout));
                _log.Debug("InsertChangesetFiles", String.Format("CommandTimeout: {0}", pgConnection.CommandTimeout));
                int inserted = 0;

                // The value order in each row below must match this column list exactly, because
                // binary COPY carries no column name with each value.
                using (var writer = pgConnection.BeginBinaryImport("COPY builds_changesetfile (Id, Name, RepositoryPath, RelativePath, Date, Version, Action, ActionName, Username, ChangesetId) FROM STDIN (FORMAT BINARY)"))
                {
                    foreach (var file in changesetFiles)
                    {
                        if (!String.IsNullOrEmpty(file.Name))
                        {
                            writer.StartRow();
                            // COPY bypasses NHibernate's id generator, so each row gets its own
                            // comb Guid here.
                            writer.Write(ContinuaGuidGenerator.GenerateComb());
                            writer.Write(file.Name);
                            writer.Write(file.RepositoryPath);
                            writer.Write(file.RelativePath);
                            writer.Write(file.Date);
                            writer.Write(file.Version);
                            // The Action enum is written as its integer value.
                            writer.Write((int)file.Action);
                            writer.Write(file.ActionName);
                            writer.Write(file.Username);
                            writer.Write(file.Changeset.Id);

                            inserted++;
                        }
                    }
                    // Complete commits the import; without it, disposing the importer cancels it
                    // and no rows are kept.
                    writer.Complete();
                    writer.Close();

                    string message = String.Format("Time taken to insert {0} changeset files using NpgsqlCopyIn was {1}ms", inserted, sw.ElapsedMilliseconds);
                    _log.Debug("InsertChangesetFiles", message);
                }
            }
        }
    }
}

/*
 * Records a build's log in a SQL Server Compact database as rows for stages, actions, executions,
 * messages and metrics. Each public method inserts or updates rows on the connection kept by the
 * base session, reopening it first when it is null. Rows point at each other by id: actions at a
 * stage definition id, executions at an action, messages at an execution. So callers begin a stage
 * before its actions, an action before its executions, and an execution before its messages. The
 * first child of an action or the first message of an execution also sets a flag on the parent row
 * and on the in-memory object, so later children skip that update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using Continua.Common;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.Logging
{
    public class SqlCeLogWriterSession : SqlCeLogSession, ILogWriterSession
    {
        /// <summary>
        /// Opens the database for writing at once, so every method can assume a connection unless
        /// it was later set to null.
        /// </summary>
        public SqlCeLogWriterSession(string folder, ILogger log)
            : base(folder, log)
        {
            Open(LogAccessType.ForWriting);
        }

        /// <summary>
        /// Reopens only when Connection is null; a connection object that still exists is used as
        /// it is.
        /// </summary>
        public override void ReOpenClosedConnection()
        {
            if (Connection == null)
                Open(LogAccessType.ForWriting);
        }

        /// <summary>
        /// Copies SchemaVersion into VersionOnCreate in the Version table, recording the schema
        /// version this log was created with.
        /// </summary>
        private void StoreVersionOnCreate()
        {
            ReOpenClosedConnection();
            using (SqlCeCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE Version SET VersionOnCreate = SchemaVersion";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a stage row whose order is the stage's position in the linked chain of stages.
        /// </summary>
        public void BeginStage(Stage stage)
        {
            // Walks back to the first stage, then counts steps forward to this one; for the third
            // stage of a build, order is 2.
            Stage s = stage;
            while (!s.IsFirst)
                s = s.Previous;

            int order = 0;
            while (s != stage)
            {
                order++;
                s = s.Next;
            }

            string name = stage.StageDefinition.Name.Truncate(255);

            // Insert drops null values, so a Finished that is still null leaves that column at its
            // default.
            Insert("Stage", false,
                new Tuple<string, object>("Id", stage.StageDefinition.Id),
                new Tuple<string, object>("Name", name),
                new Tuple<string, object>("[Order]", order),
                new Tuple<string, object>("State", (int)stage.State),
                new Tuple<string, object>("Started", stage.Started),
                new Tuple<string, object>("Finished", stage.Finished),
                new Tuple<string, object>("TimeStamp", DateTime.UtcNow));

            // Only the first stage records the creation version, so it is written once per log.
            if (stage.IsFirst)
                StoreVersionOnCreate();
        }

        /// <summary>
        /// Updates the stage row matched by its definition id with the given state and the current
        /// times.
        /// </summary>
        public void EndStage(Stage stage, BuildState state)
        {
            ReOpenClosedConnection();

            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE [Stage] SET [State] = @p1, [Finished] = @p2, [Started] = @p3, [TimeStamp] = @p4  WHERE [Id] = @p5";
                cmd.Parameters.AddWithValue("@p1", (int)state);
                cmd.Parameters.AddWithValue("@p2", stage.Finished.HasValue ? (object)stage.Finished.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@p3", stage.Started);
                cmd.Parameters.AddWithValue("@p4", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@p5", stage.StageDefinition.Id);
                int rows = cmd.ExecuteNonQuery();

                // Exactly one row must match; zero means BeginStage never ran for this stage, so
                // the mismatch is raised as a LoggingException.
                if (rows != 1)
                    throw new LoggingException("End stage did not update an existing row, or updated more than one. Total rows updated was {0}.", rows);
            }
        }

        /// <summary>
        /// Adds an action row under a stage and, when given, a parent action; an empty stage id or
        /// a null action makes the call do nothing.
        /// </summary>
        public void BeginAction(Guid stageDefinitionId, LogAction parent, LogAction action)
        {
            if (stageDefinitionId == Guid.Empty || action == null)
                return;

            bool updateParent = false;
            Guid? parentId = null;

            if (parent != null)
            {
                // Read before the insert: only the parent's first child needs to flag the parent
                // row.
                updateParent = !parent.HasChildren;
                parentId = parent.Id;
            }

            string type = action.TypeName.Truncate(255);

            ReOpenClosedConnection();

            using (SqlCeCommand cmd = Connection.CreateCommand())
            {
                // An action id that already exists makes the call return, so a repeated
                // BeginAction neither inserts again nor touches the parent.
                cmd.CommandText = "SELECT COUNT(*) FROM Action WHERE Id = @p0";
                cmd.Parameters.AddWithValue("@p0", action.Id);
                if ((int)cmd.ExecuteScalar() > 0)
                    return;
            }

            // A null Name falls back to the type name.
            string name = (action.Name ?? type).Truncate(255);

            var inserts = new Tuple<string, object>[]
            {
                new Tuple<string, object>("Id", action.Id), 
                new Tuple<string, object>("StageId", stageDefinitionId), 
                new Tuple<string, object>("ParentId", parentId), 
                new Tuple<string, object>("Type", type),
                new Tuple<string, object>("Name", name),
                new Tuple<string, object>("TimeStamp", DateTime.UtcNow),
            };

            // NameEx is added as a seventh column only when it has visible text; otherwise the
            // column is left out of the insert.
            if (!String.IsNullOrWhiteSpace(action.NameEx))
            {
                string nameex = action.NameEx.Truncate(2048);
                Array.Resize(ref inserts, 7);
                inserts[6] = new Tuple<string, object>("NameEx", nameex);
            }

            // For a root action ParentId is null and Insert leaves it out.
            Insert("Action", false, inserts);

            if (!updateParent)
                return;

            if (Connection == null)
                Open(LogAccessType.ForWriting);

            using (SqlCeCommand cmd = Connection.CreateCommand())
            {

                cmd.CommandText = "UPDATE [Action] SET [HasChildren] = 1, [TimeStamp] = @p1 WHERE [Id] = @p2";
                cmd.Parameters.AddWithValue("@p1", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@p2", parentId);
                // The parent action must already have a row; if none is updated, a
                // LoggingException is thrown and the in-memory flag stays unset.
                if (cmd.ExecuteNonQuery() != 1)
                    throw new LoggingException("Append Action did not update it's parent action row");
            }

            // Mirrors the database flag so later children of this parent skip the update.
            parent.HasChildren = true;
        }

        public void EndAction(LogAction action)
        {
        }

        /// <summary>
        /// Inserts an execution row for an action; a null Finished is dropped by Insert.
        /// </summary>
        public void BeginExecution(LogAction action, Execution execution, Execution parentExecution)
        {
            var inserts = new Tuple<string, object>[]
            {
                new Tuple<string, object>("Id", execution.Id), 
                new Tuple<string, object>("ActionId", action.Id),
                new Tuple<string, object>("Iteration", execution.Iteration),
                new Tuple<string, object>("State", (int)execution.State),
                new Tuple<string, object>("Result", (int)execution.Result),
                new Tuple<string, object>("Started", execution.Started),
                new Tuple<string, object>("Finished", execution.Finished),
                new Tuple<string, object>("TimeStamp", DateTime.UtcNow),
            };

            // ParentExecutionId is appended as a ninth column only for nested executions.
            if (parentExecution != null)
            {
                Array.Resize(ref inserts, 9);
                inserts[8] = new Tuple<string, object>("ParentExecutionId", parentExecution.Id);
            }

            Insert("Execution", false, inserts);
        }

        /// <summary>
        /// Writes the final state, result and finish time to the execution row matched by id.
        /// </summary>
        public void EndExecution(Execution execution)
        {
            ReOpenClosedConnection();

            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE [Execution] SET [State] = @p1, [Result] = @p2, [Finished] = @p3, [TimeStamp] = @p4 WHERE Id = @p5";

                cmd.Parameters.AddWithValue("@p1", (int)execution.State);
                cmd.Parameters.AddWithValue("@p2", (int)execution.Result);
                cmd.Parameters.AddWithValue("@p3", execution.Finished);
                cmd.Parameters.AddWithValue("@p4", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("@p5", execution.Id);
                int rows = cmd.ExecuteNonQuery();

                // As in EndStage, any count other than one row means BeginExecution did not run or
                // ids collide, and a LoggingException is thrown.
                if (rows != 1)
                    throw new LoggingException("End execution did not update an existing row, or updated more then one more. Total rows updated was {0}.", rows);
            }
        }

        /// <summary>
        /// Inserts a message row, stores its database identity in message.Id, and flags the
        /// execution on its first message.
        /// </summary>
        public void AppendMessage(Execution execution, Message message)
        {
            bool updateHasMessage = !execution.HasMessages;

            var group = message as MessageGroup;
            // Plain messages get type 0, a group whose GroupType is Begin gets 1, and any other
            // group gets 2.
            int type = group == null ? 0 : group.GroupType == MessageGroupType.Begin ? 1 : 2;

            // Asking Insert for the identity gives back the new row's id instead of a row count.
            int id = Insert("Message", true,
                new Tuple<string, object>("ExecutionId", execution.Id),
                new Tuple<string, object>("ParentId", message.ParentId),
                new Tuple<string, object>("Type", type),
                new Tuple<string, object>("MessageType", (int)message.MessageType),
                new Tuple<string, object>("Value", message.Text),
                new Tuple<string, object>("TimeStamp", message.TimeStamp));
            message.Id = id;

            // Taken only when the execution had no messages before this call.
            if (updateHasMessage)
            {
                ReOpenClosedConnection();

                using (SqlCeCommand cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE [Execution] SET [HasMessages] = 1, [TimeStamp] = @p1 WHERE Id = @p2";
                    cmd.Parameters.AddWithValue("@p1", DateTime.UtcNow);
                    cmd.Parameters.AddWithValue("@p2", execution.Id);
                    int rows = cmd.ExecuteNonQuery();

                    if (rows != 1)
                        throw new LoggingException("Append Message did not update an existing row, or updated more then one more. Total rows updated was {0}.", rows);
                }

                execution.HasMessages = true;
            }
        }

        /// <summary>
        /// Messages are written one by one in list order, each with its own insert.
        /// </summary>
        public void AppendMessages(Execution execution, List<Message> messages)
        {
            foreach (var message in messages)
                AppendMessage(execution, message);
        }

        public void AppendMetrics(Guid stageId, List<Metric> metrics)
        {
            foreach (var metric in metrics)
                AppendMetric(stageId, metric);
        }

        /// <summary>
        /// Metric ids are unique in the log, so no stage is needed to find them.
        /// </summary>
        public void UpdateMetrics(List<(int metricId, decimal value)> metricIdValues)
        {
            // UpdateMetric does not read its stage id, so Guid.Empty is passed here.
            foreach (var (metricId, value) in metricIdValues)
                UpdateMetric(Guid.Empty, metricId, value);
        }

        /// <summary>
        /// Inserts a metric row for the stage; category and name are cut to 128 characters.
        /// </summary>
        public void AppendMetric(Guid stageId, Metric metric)
        {
            ReOpenClosedConnection();

            string category = metric.Category.Truncate(128);
            string name = metric.Name.Truncate(128);

            Insert("Metric", false,
                new Tuple<string, object>("StageId", stageId), 
                new Tuple<string, object>("ExecutionId", metric.ExecutionId),
                new Tuple<string, object>("Category", category),
                new Tuple<string, object>("Name", name),
                new Tuple<string, object>("Value", metric.Value),
                new Tuple<string, object>("Type", (int)metric.Type));
        }

        /// <summary>
        /// Sets the value of the metric row with the given id; stageId takes no part in the update.
        /// </summary>
        public void UpdateMetric(Guid stageId, int metricId, decimal metricValue)
        {
            ReOpenClosedConnection();

            string sql = "UPDATE Metric SET Value = @p0 WHERE Id = @p1";
            // Unlike the End methods, a failure here is logged with the SQL text and not thrown,
            // and the number of updated rows is not checked.
            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.Parameters.AddWithValue("@p0", metricValue);
                    cmd.Parameters.AddWithValue("@p1", metricId);
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exc)
            {
                _log.Error("Logging", "Error updating metric\nsql : {0}\n{1}", sql, exc.ToDetailedString());
            }
        }

        /// <summary>
        /// Builds and runs a parameterised INSERT from column name and value pairs, returning the
        /// affected row count or, when returnId is true, the new identity value.
        /// </summary>
        private int Insert(string tableName, bool returnId, params Tuple<string, object>[] values)
        {
            ReOpenClosedConnection();

            // Null values are dropped so those columns take their defaults; for example, (A,1),
            // (B,null), (C,3) gives INSERT INTO [T] (A, C) VALUES (@p0, @p1).
            values = values.Where(x => x.Item2 != null).ToArray();

            using (SqlCeCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = String.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName,
                    String.Join(", ", values.Select(x => x.Item1)),
                    String.Join(", ", values.Select(x => "@p" + Array.IndexOf(values, x))));

                // Parameter names follow positions in the filtered array, matching the @p names
                // placed in the VALUES list.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i].Item2);

                int rows = cmd.ExecuteNonQuery();

                if (returnId)
                {
                    // The same command is reused on the same connection to read @@IDENTITY, so the
                    // insert's parameters are cleared first.
                    cmd.CommandText = "SELECT CAST(@@IDENTITY AS int)";
                    cmd.Parameters.Clear();
                    rows = (int)cmd.ExecuteScalar();
                }

                return rows;
            }
        }
    }
}

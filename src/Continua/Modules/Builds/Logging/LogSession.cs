/*
 * Stores and reads a build's log in a SQL Server Compact database through one connection opened in
 * the constructor. Writers record progress as it happens: BeginStage and EndStage bracket a Stage
 * row, AppendAction adds Action rows and marks parents as having children, BeginExecution and
 * EndExecution bracket Execution rows, and AppendMessage and AppendMetric add Message and Metric
 * rows, mostly through the shared Insert helper. Readers rebuild DTOs from these tables, and Walk
 * drives an ILogVisitor depth-first over stages, nested actions, their executions and nested
 * message groups. Every command joins _transaction when it is set, and Dispose closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlServerCe;
using Continua.Common.Stepping;
using Continua.Common.ServiceContracts;

using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Logging {
    internal sealed class LogSession : ILogSession, IDisposable {
        /// <summary>
        /// Opened once in the constructor and shared by every command until Dispose sets it to
        /// null.
        /// </summary>
        private SqlCeConnection _connection;
        /// <summary>
        /// When non-null, every command is attached to it; the constructor sets it to null, so
        /// until it is set commands run on their own.
        /// </summary>
        private SqlCeTransaction _transaction;

        private string _connectionString;

        public LogSession(string fileName, string connectionString) {
            this.FileName = fileName;
            this._connectionString = connectionString;
            // The connection is opened here, so a bad file or connection string fails at
            // construction rather than at the first query.
            this._connection = new SqlCeConnection(connectionString);
            this._connection.Open();
            this._transaction = null;
        }

        /// <summary>
        /// filename of the database file being used to store log information
        /// </summary>
        public string FileName { get; private set; }

        public IList<StageDTO> GetStages() {
            var stages = new List<StageDTO>();
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;
                // [Order] holds the zero-based position that BeginStage computed, so stages come
                // back in pipeline order.
                cmd.CommandText = "SELECT Id, Name, [Order], State, Started, Finished FROM [Stage] ORDER BY [Order]";
                SqlCeDataReader reader = cmd.ExecuteReader();
                while (reader.Read()) {
                    StageDTO stage = new StageDTO();
                    stage.Id = reader.GetGuid(0);
                    stage.Name = reader.GetString(1);
                    stage.Order = reader.GetInt32(2);
                    stage.State = (BuildState)reader.GetInt32(3);
                    // Started and Finished may be NULL for a stage that has not started or
                    // finished; the DTO fields are then left at their defaults.
                    if (!reader.IsDBNull(4)) stage.Started = reader.GetDateTime(4);
                    if (!reader.IsDBNull(5)) stage.Finished = reader.GetDateTime(5);
                    
                    stages.Add(stage);
                }
            }
            return stages;
        }

        public IList<ActionDTO> GetActions(Guid stageId, Guid? parentId) {
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;
                // The LEFT JOIN returns one row per execution of an action, or a single row with
                // NULL execution columns for an action that has none.
                cmd.CommandText = @"SELECT Action.Id, Action.Name, Action.NameEx, Action.Type, Execution.Id AS ExecutionId, Execution.Iteration, Execution.State, Execution.Result, Execution.Started, Execution.Finished, Action.HasChildren, Execution.HasMessages FROM [Action]
										LEFT JOIN [Execution] ON Action.Id = Execution.ActionId
										WHERE Action.StageId = @p1";
                cmd.Parameters.AddWithValue("@p1", stageId);
                // Top-level actions are stored with a NULL ParentId, so a missing parentId selects
                // them with IS NULL rather than an equality test.
                if (parentId.HasValue) {
                    cmd.CommandText += " AND Action.ParentId = @p2";
                    cmd.Parameters.AddWithValue("@p2", parentId.Value);
                }
                else {
                    cmd.CommandText += " AND Action.ParentId IS NULL";
                }

                using (SqlCeDataReader reader = cmd.ExecuteReader()) {

                    // Groups the joined rows by action id so that each action yields one DTO
                    // carrying all its executions.
                    Dictionary<Guid, ActionDTO> actionLookup = new Dictionary<Guid, ActionDTO>();

                    while (reader.Read()) {
                        Guid actionId = reader.GetGuid(0);
                        // The first row for an id creates the DTO and later rows for the same id
                        // reuse it. Example: an action run in three iterations gives three rows
                        // and one DTO with three executions.
                        ActionDTO action = actionLookup.ContainsKey(actionId) ? actionLookup[actionId] : actionLookup[actionId] = new ActionDTO(actionId, reader.GetString(1));
                        if (!reader.IsDBNull(2)) action.NameEx = reader.GetString(2);
                        action.TypeName = reader.GetString(3);
                        action.HasChildren = !reader.IsDBNull(10);

                        // A NULL execution id means the LEFT JOIN found no execution, so the
                        // action is returned with an empty Executions list.
                        if (!reader.IsDBNull(4)) {
                            ExecutionDTO execution = new ExecutionDTO();
                            execution.Id = reader.GetGuid(4);
                            execution.Iteration = reader.GetInt32(5);
                            execution.State = (ActionState)reader.GetInt32(6);
                            execution.Result = (ActionResult)reader.GetInt32(7);

                            if (!reader.IsDBNull(8)) execution.Started = reader.GetDateTime(8);
                            if (!reader.IsDBNull(9)) execution.Finished = reader.GetDateTime(9);

                            execution.HasMessages = !reader.IsDBNull(11);

                            action.Executions.Add(execution);
                        }

                    }

                    return actionLookup.Values.ToList();
                }
            }
        }

        public IList<Message> GetMessages(Guid executionId, int? parentId) {
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;
                // Top-level messages have a NULL ParentId, so the equality condition and the @p1
                // parameter are both added only when parentId is given.
                string parentCondition = parentId != null ? "ParentId = @p1" : "ParentId IS NULL";
                // Ordering by the identity Id returns messages in the order AppendMessage inserted
                // them.
                cmd.CommandText = string.Format("SELECT [Id], [ParentId], [Type], [MessageType], [Value], [Timestamp] FROM [Message] WHERE ExecutionId = @p0 AND {0} ORDER BY Id", parentCondition);

                cmd.Parameters.AddWithValue("@p0", executionId);

                if (parentId != null) {
                    cmd.Parameters.AddWithValue("@p1", parentId.Value);
                }

                using (SqlCeDataReader reader = cmd.ExecuteReader()) {

                    List<Message> messages = new List<Message>();

                    while (reader.Read()) {
                        int id = reader.GetInt32(0);
                        int? messageParentId = !reader.IsDBNull(1) ? (int?)reader.GetInt32(1) : null;
                        int type = reader.GetInt32(2);
                        int messageType = reader.GetInt32(3);
                        string value = reader.GetString(4);
                        DateTime? timestamp = !reader.IsDBNull(5) ? (DateTime?)reader.GetDateTime(5) : null;

                        // Type codes match those written by AppendMessage: 0 is a plain message, 1
                        // opens an Action group and 2 is an End group; rows with any other code
                        // are skipped.
                        if (type == 0) {
                            messages.Add(new Message(id, messageParentId, (MessageStatusType)messageType, value, timestamp));
                        }
                        else if (type == 1) {
                            messages.Add(new MessageGroup(id, messageParentId, MessageGroupType.Action, (MessageStatusType)messageType, value, timestamp));
                        }
                        else if (type == 2) {
                            messages.Add(new MessageGroup(id, messageParentId, MessageGroupType.End, (MessageStatusType)messageType, value, timestamp));
                        }
                    }

                    return messages;
                }
            }
        }

        public IList<Metric> GetMetrics(Guid stageId) {
            var metrics = new List<Continua.Common.Stepping.Metric>();
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;

                // Rows are ordered by Category and then Name, not by insertion order.
                cmd.CommandText = "SELECT Id, ExecutionId, Category, Name, Value, [Type] FROM Metric WHERE StageId = @p0 ORDER BY Category, Name";
                cmd.Parameters.AddWithValue("@p0", stageId);
                SqlCeDataReader reader = cmd.ExecuteReader();

                while (reader.Read()) {
                    var metric = new Continua.Common.Stepping.Metric();
                    metric.Id = reader.GetInt32(0);
                    metric.ExecutionId = reader.GetGuid(1);
                    metric.Category = reader.GetString(2);
                    metric.Name = reader.GetString(3);
                    metric.Value = reader.GetDecimal(4);
                    metric.Type = (MetricType)reader.GetInt32(5);

                    metrics.Add(metric);
                }
            }
            return metrics;
        }

        /// <summary>
        /// For each action under parent, the visitor sees the action, then each execution followed
        /// by that execution's messages, then the child actions through recursion, and finally
        /// OnActionComplete. Each level issues its own GetActions query.
        /// </summary>
        private void WalkActions(StageDTO stage, ActionDTO parent, ILogVisitor visitor) {
            Guid? parentId = (null != parent) ? parent.Id : (Guid?)null;

            foreach (var action in GetActions(stage.Id, parentId)) {
                visitor.OnAction(stage, action);
                foreach (var execution in action.Executions) {
                    visitor.OnExecution(stage, action, execution);
                    WalkMessages(stage, action, execution, null, visitor);
                }

                WalkActions(stage, action, visitor);
                visitor.OnActionComplete(stage, action);
            }
        }

        /// <summary>
        /// Only Action groups are descended into; plain messages and End groups are visited as
        /// leaves. Each level runs a separate GetMessages query keyed by the parent message id.
        /// </summary>
        private void WalkMessages(StageDTO stage, ActionDTO action, ExecutionDTO execution, Message parent, ILogVisitor visitor) {
            int? parentId = (parent == null) ? (int?)null : parent.Id;
            foreach (var message in GetMessages(execution.Id, parentId)) {
                visitor.OnMessage(stage, action, execution, message);
                MessageGroup messageGroup = message as MessageGroup;
                if (messageGroup != null && messageGroup.GroupType == MessageGroupType.Action) {
                    WalkMessages(stage, action, execution, messageGroup, visitor);
                }
            }
        }

        /// <summary>
        /// Visits every stage in order, wrapping each stage's top-level actions between OnStage and
        /// OnStageComplete.
        /// </summary>
        public void Walk(ILogVisitor visitor) {
            foreach (var stage in GetStages()) {
                visitor.OnStage(stage);
                WalkActions(stage, null, visitor);
                visitor.OnStageComplete(stage);
            }
        }

        /// <summary>
        /// Writes a new Stage row; EndStage later updates it by the same StageDefinition id, so
        /// this must run first.
        /// </summary>
        public void BeginStage(Stage stage) {
            Stage tmpStage = stage;
            // Rewinds to the first stage, then counts steps forward to find this stage's
            // zero-based position. Example: for the third stage in the chain the forward loop runs
            // twice, giving an order of 2.
            while (!tmpStage.IsFirst) {
                tmpStage = tmpStage.Previous;
            }


            int stageNumber = 0;

            while (tmpStage != stage) {
                stageNumber++;
                tmpStage = tmpStage.Next;
            }

            // Null Started or Finished values are dropped by Insert, leaving those columns NULL.
            Insert("Stage", false,
                new Tuple<string, object>("Id", stage.StageDefinition.Id),
                new Tuple<string, object>("Name", stage.StageDefinition.Name),
                new Tuple<string, object>("[Order]", stageNumber),
                new Tuple<string, object>("State", (int)stage.State),
                new Tuple<string, object>("Started", stage.Started),
                new Tuple<string, object>("Finished", stage.Finished)
            );
        }

        /// <summary>
        /// Requires the row written by BeginStage; anything other than exactly one updated row
        /// raises LoggingException.
        /// </summary>
        public void EndStage(Stage stage, BuildState state) {
            // Fills in Finished on the passed stage itself, so the caller's object also records
            // the end time.
            if (!stage.Finished.HasValue) {
                stage.Finished = DateTime.UtcNow;
            }

            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;

                // Started is rewritten as well, so a start time set on the stage after BeginStage
                // is stored here.
                cmd.CommandText = "UPDATE [Stage] SET [State] = @p1, [Finished] = @p2, [Started] = @p3 WHERE [Id] = @p4";
                cmd.Parameters.AddWithValue("@p1", (int)state);
                cmd.Parameters.AddWithValue("@p2", stage.Finished);
                cmd.Parameters.AddWithValue("@p3", stage.Started);
                cmd.Parameters.AddWithValue("@p4", stage.StageDefinition.Id);

                int updatedRows = cmd.ExecuteNonQuery();
                if (updatedRows != 1) {
                    throw new LoggingException("End stage did not update an existing row, or updated more than one. Total rows updated was {0}.", updatedRows);
                }
            }
        }

        public void AppendAction(Guid stageDefinitionId, Continua.Common.Stepping.LogAction parent, Continua.Common.Stepping.LogAction action) {
            // Does nothing for an empty stage id or a null action.
            if (stageDefinitionId == Guid.Empty || action == null) return;

            bool updateParent = false;
            Guid? parentId = null;
            if (parent != null) {
                parentId = parent.Id;
                // The parent row is flagged only the first time it gains a child; the in-memory
                // flag set below stops later siblings from repeating the update.
                if (!parent.HasChildren) updateParent = true;
            }

            string typeName = action.TypeName;

            // This is to prevent primary key violations, not sure how or where they are coming from
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;

                // An action whose Id is already stored is skipped entirely, including the parent
                // update.
                cmd.CommandText = "SELECT COUNT(*) FROM Action WHERE Id = @p0";
                cmd.Parameters.AddWithValue("@p0", action.Id);
                int count = (int)cmd.ExecuteScalar();
                if (count > 0) return;
            }

            // Name falls back to the type name when the action has no name.
            var columns = new[] { new Tuple<string, object>("Id", action.Id), new Tuple<string, object>("StageId", stageDefinitionId), new Tuple<string, object>("ParentId", parentId), new Tuple<string, object>("Type", typeName), new Tuple<string, object>("Name", action.Name ?? typeName) };
            // NameEx is added as a sixth column only when it has visible text; otherwise that
            // column is left NULL.
            if (!string.IsNullOrWhiteSpace(action.NameEx))
            {
                Array.Resize(ref columns, 6);
                columns[5] = new Tuple<string, object>("NameEx", action.NameEx);
            }
            this.Insert("Action", false, columns);

            if (updateParent) {
                using (SqlCeCommand cmd = _connection.CreateCommand()) {
                    // Ensure that this object is part of any outer transaction
                    if (_transaction != null) cmd.Transaction = _transaction;

                    // The parent row must already exist; if the update matches no row,
                    // LoggingException is raised before the in-memory flag is set.
                    cmd.CommandText = "UPDATE [Action] SET [HasChildren] = 1 WHERE [Id] = @p1";
                    cmd.Parameters.AddWithValue("@p1", parentId);
                    int updatedRows = cmd.ExecuteNonQuery();
                    if (updatedRows != 1) {
                        throw new LoggingException("Append Action did not update it's parent action row");
                    }
                }
                // Keeps the in-memory flag in step with the stored one.
                parent.HasChildren = true;
            }
        }

        /// <summary>
        /// Writes the Execution row that EndExecution later updates by execution id; null
        /// timestamps are left as NULL columns.
        /// </summary>
        public void BeginExecution(LogAction action, Execution execution) {
            Insert("Execution", false, 
                new Tuple<string, object>("Id", execution.Id),
                new Tuple<string, object>("ActionId", action.Id),
                new Tuple<string, object>("Iteration", execution.Iteration),
                new Tuple<string, object>("State", (int)execution.State),
                new Tuple<string, object>("Result", (int)execution.Result),
                new Tuple<string, object>("Started", execution.Started),
                new Tuple<string, object>("Finished", execution.Finished)
            );
        }
        /// <summary>
        /// Stores the final state, result and finish time; exactly one row must match the execution
        /// id or LoggingException is raised.
        /// </summary>
        public void EndExecution(Execution execution) {
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;

                cmd.CommandText = "UPDATE [Execution] SET [State] = @p1, [Result] = @p2, [Finished] = @p3 WHERE Id = @p4";
                cmd.Parameters.AddWithValue("@p1", (int)execution.State);
                cmd.Parameters.AddWithValue("@p2", (int)execution.Result);
                cmd.Parameters.AddWithValue("@p3", execution.Finished);
                cmd.Parameters.AddWithValue("@p4", execution.Id);

                int updatedRows = cmd.ExecuteNonQuery();
                if (updatedRows != 1) {
                    throw new LoggingException("End execution did not update an existing row, or updated more then one more. Total rows updated was {0}.", updatedRows);
                }
            }

            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;
                cmd.CommandText = "UPDATE [Execution] SET [State] = @p1, [Result] = @p2, [Finished] = @p3 WHERE Id = @p4";
                cmd.Parameters.AddWithValue("@p1", (int)execution.State);
                cmd.Parameters.AddWithValue("@p2", (int)execution.Result);
                cmd.Parameters.AddWithValue("@p3", execution.Finished);
                cmd.Parameters.AddWithValue("@p4", execution.Id);

                int updatedRows = cmd.ExecuteNonQuery();
                if (updatedRows != 1) {
                    throw new LoggingException("End execution did not update an existing row, or updated more then one more. Total rows updated was {0}.", updatedRows);
                }
            }
        }

        public void AppendMessage(Execution execution, Message message) {
            // determine the message type (written this way so the logging schema doesn't have to change when new MessageGroups are added)
            int messageType;
            // Captured before the insert so the Execution row is flagged only for its first
            // message.
            bool updateExecution = !execution.HasMessages;
            MessageGroup messageGroup = message as MessageGroup;
            if (messageGroup != null) {
                // Encodes the row type: Action groups as 1, any other group as 2 and plain
                // messages as 0, matching the decoding in GetMessages.
                messageType = messageGroup.GroupType == MessageGroupType.Action ? 1 : 2;
            }
            else {
                messageType = 0;
            }

            // Requests the identity value so the message's Id can be set and then used as ParentId
            // by messages nested under it.
            int id = Insert("Message", true, 
                new Tuple<string, object>("ExecutionId", execution.Id),
                new Tuple<string, object>("ParentId", message.ParentId),
                new Tuple<string, object>("Type", messageType),
                new Tuple<string, object>("MessageType", (int)message.MessageType),
                new Tuple<string, object>("Value", message.Text),
                new Tuple<string, object>("Timestamp", message.Timestamp)
            );
            message.Id = id;

            if (updateExecution) {

                // Update the execution message status
                using (SqlCeCommand cmd = _connection.CreateCommand()) {
                    // Ensure that this object is part of any outer transaction
                    if (_transaction != null) cmd.Transaction = _transaction;

                    cmd.CommandText = "UPDATE [Execution] SET [HasMessages] = 1 WHERE Id = @p1";
                    cmd.Parameters.AddWithValue("@p1", execution.Id);

                    int updatedRows = cmd.ExecuteNonQuery();
                    if (updatedRows != 1) {
                        throw new LoggingException("Append Message did not update an existing row, or updated more then one more. Total rows updated was {0}.", updatedRows);
                    }
                }
                // Stops later messages for this execution from repeating the update.
                execution.HasMessages = true;
            }
        }

        /// <summary>
        /// Null fields on the metric are left out by Insert and stored as NULL.
        /// </summary>
        public void AppendMetric(Stage stage, Metric metric) {
            Insert("Metric", false,
               new Tuple<string, object>("StageId", stage.Id),                
               new Tuple<string, object>("ExecutionId", metric.ExecutionId),
               new Tuple<string, object>("Category", metric.Category),
               new Tuple<string, object>("Name", metric.Name),
               new Tuple<string, object>("Value", metric.Value),
               new Tuple<string, object>("Type", (int)metric.Type)
               );
        }

        private int Insert(string tableName, bool returnId, params Tuple<string, object>[] values) {
            values = values.Where(x => x.Item2 != null).ToArray();
            using (SqlCeCommand cmd = _connection.CreateCommand()) {
                // Ensure that this object is part of any outer transaction
                if (_transaction != null) cmd.Transaction = _transaction;
                cmd.CommandText = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, string.Join(", ", values.Select(x => x.Item1)), string.Join(", ", values.Select(x => "@p" + Array.IndexOf(values, x))));
                int i;
                for (i = 0; i < values.Length; i++) {
                    cmd.Parameters.AddWithValue("@p" + i, values[i].Item2);
                }

                int returnValue = cmd.ExecuteNonQuery();

                if (returnId) {
                    // @@IDENTITY is read on the same connection right after the insert, giving the
                    // identity value that insert generated.
                    cmd.CommandText = "SELECT CAST(@@IDENTITY AS int)";
                    cmd.Parameters.Clear();
                    returnValue = (int)cmd.ExecuteScalar();
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Setting the field to null makes a second Dispose call do nothing.
        /// </summary>
        public void Dispose() {
            if (this._connection != null) {
                this._connection.Dispose();
                this._connection = null;
            }
        }
    }
}

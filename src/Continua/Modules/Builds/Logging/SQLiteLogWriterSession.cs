/*
 * Records a build's progress in an SQLite log as stage, action, execution and message rows, plus
 * metric rows. The constructor opens the connection for writing. Callers then use BeginStage,
 * BeginAction, BeginExecution and AppendMessages with their matching End calls as the build runs.
 * Each database write first reopens the connection if it is null, runs in its own transaction and
 * rolls back when a step fails; most writes then rethrow as LoggingException, while UpdateMetrics
 * only logs the error. A shared indent counter supplies the Depth column: BeginStage resets it,
 * BeginExecution and group-begin messages raise it, and EndExecution and EndAction restore a level
 * saved when the item began.
 */
using Continua.Modules.Builds.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Continua.Modules.Builds.Logging
{
    /// <summary>
    /// Provides a session to an SQLite build log. This session is used to write a build log.
    /// </summary>
	public class SQLiteLogWriterSession : SQLiteLogSession, ILogWriterSession
	{
        /// <summary>
        /// Current nesting level, written as Depth on execution and message rows; set to 1 after a
        /// stage row is inserted and moved up and down by executions and message groups.
        /// </summary>
        private int _indent;
        /// <summary>
        /// Indent level saved when each action or execution began, keyed by its id, so EndAction
        /// and EndExecution can return the counter to that level.
        /// </summary>
        private readonly Dictionary<Guid, int> _indentsAtExecutionStart;
        /// <summary>
        /// Cleared at each stage start together with the execution map; nothing else in this class
        /// reads or writes it.
        /// </summary>
        private readonly Dictionary<Guid, int> _indentsAtActionStart;
        
        /// <summary>
        /// Create a new log writer session.
        /// </summary>
        /// <param name="folder">The folder containing the log.</param>
        /// <param name="log">The process-level logger to log into.</param>
        public SQLiteLogWriterSession(string folder, ILogger log) : base(folder, log)
        {
            // The connection is opened before the maps are created, so a failure to open means the
            // session object is never returned.
            Open(LogAccessType.ForWriting);
            _indentsAtActionStart = new Dictionary<Guid, int>();
            _indentsAtExecutionStart = new Dictionary<Guid, int>();
        }

        /// <summary>
        /// Every write method calls this first, so a session whose connection was set to null can
        /// still write; an existing connection is reused as is.
        /// </summary>
        public override void ReOpenClosedConnection()
        {
            if (Connection == null)
            {
                Open(LogAccessType.ForWriting);
            }
        }

        /// <summary>
        /// Runs after each successful BeginStage; the WHERE clause only fills a blank or NULL
        /// VersionOnCreate, so later calls change nothing once it has been set.
        /// </summary>
        private void StoreVersionOnCreate()
        {
            ReOpenClosedConnection();
            using (var cmd = Connection.CreateCommand())
            {
                // Copies the schema version into VersionOnCreate within the same row, without any
                // parameters and outside any transaction.
                cmd.CommandText = "UPDATE Version SET VersionOnCreate = SchemaVersion WHERE VersionOnCreate = '' OR VersionOnCreate IS NULL";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Write the start of the stage details to the log.
        /// </summary>
        /// <param name="stage"></param>
        public void BeginStage(Stage stage)
        {
            // A new stage starts a fresh depth tree: saved levels from the previous stage are
            // dropped and the counter goes back to zero before the stage row is written.
            _indentsAtActionStart.Clear();
            _indentsAtExecutionStart.Clear();
            _indent = 0;

            // Find the order of the stage
            Stage previous = stage;
            // Walks back to the first stage in the chain so the position can be counted from the
            // start.
            while (!previous.IsFirst)
            {
                previous = previous.Previous;
            }
            var order = 0;
            // Counts the Next steps from the first stage to this one, giving a zero-based order;
            // for the third stage in the chain, order is 2.
            while (previous != stage)
            {
                order++;
                previous = previous.Next;
            }

            var name = stage.StageDefinition.Name;
            // Stage names ending in "_._" never get the requeued suffix, even when RequeueCount is
            // positive.
            if (stage.RequeueCount > 0 && !stage.StageDefinition.Name.EndsWith("_._"))
            {
                // Append the requeued string to the stage name (when the stage is actually being retried) so we can see it
                string requeued = " - requeued";
                if (stage.RequeueCount > 1)
                {
                    requeued += " (" + stage.RequeueCount .ToString() + ")";
                }
                // The space for the name is 255 minus the suffix length; with RequeueCount 3 the
                // suffix " - requeued (3)" has 15 characters, so the name is cut at 240 before the
                // suffix is added.
                name = stage.StageDefinition.Name.Truncate(255 - requeued.Length, "…") + requeued;
            }
            else
            {
                // Names that get no suffix are only limited to 255 with an ellipsis.
                name = stage.StageDefinition.Name.Truncate(255, "…");
            }

            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            command.CommandText = "INSERT INTO Stage (Id, Name, [Order], State, Started, Finished, Timestamp) VALUES ($id, $name, $order, $state, $started, $finished, $timestamp)";
							var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
							var nameParam = CreateCommandParameter(command, "$name", DbType.String);
							var orderParam = CreateCommandParameter(command, "$order", DbType.Int32);
							var stateParam = CreateCommandParameter(command, "$state", DbType.Int32);
							var startedParam = CreateCommandParameter(command, "$started", DbType.DateTime);
							var finishedParam = CreateCommandParameter(command, "$finished", DbType.DateTime);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                            idParam.Value = stage.Id;
                            nameParam.Value = name;
                            orderParam.Value = order;
                            stateParam.Value = (int) stage.State;
                            if (stage.Started.HasValue)
                            {
                                startedParam.Value = stage.Started.Value;
                            }
                            else
                            {
                                startedParam.Value = DBNull.Value;
                            }
                            if (stage.Finished.HasValue)
                            {
                                finishedParam.Value = stage.Finished.Value;
                            }
                            else
                            {
                                finishedParam.Value = DBNull.Value;
                            }
                            timestampParam.Value = DateTime.UtcNow;
                            // A zero row count means nothing was inserted, which is treated as a
                            // failure and rolls the transaction back.
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("End stage did not inset a stage row");
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolls back the stage insert, then rethrows so the outer handler can wrap
                        // the error.
                        transaction.Rollback();
                        throw;
                    }
                    // Raised only after the commit succeeds, so executions in this stage start at
                    // depth 1.
                    _indent++;
                }
            }
            catch (Exception e)
            {
                // Every failure here, including a LoggingException thrown above, is wrapped in a
                // new LoggingException that keeps the original as its inner exception.
                throw new LoggingException("An error occurred while writing the start of build stage details to the build log: " + e.Message, e);
            }
            // Runs only when the stage row was committed, because any failure above has already
            // thrown.
            StoreVersionOnCreate();
        }

        /// <summary>
        /// Write the end of the stage details to the log.
        /// </summary>
        /// <param name="stage">The stage that is ending.</param>
        /// <param name="state">The state of the build at the stage end.</param>
        public void EndStage(Stage stage, BuildState state)
        {
            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // Rewrites state, start, finish and timestamp on the row inserted by
                            // BeginStage, matched by the stage id; Name and Order are left
                            // unchanged.
                            command.CommandText = "UPDATE Stage SET State=$state, Started=$started, Finished=$finished, TimeStamp=$timestamp WHERE Id = $id;";

							var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
							var stateParam = CreateCommandParameter(command, "$state", DbType.Int32);
							var startedParam = CreateCommandParameter(command, "$started", DbType.DateTime);
							var finishedParam = CreateCommandParameter(command, "$finished", DbType.DateTime);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                            idParam.Value = stage.Id;
                            // The state saved comes from the state argument, not from stage.State.
                            stateParam.Value = (int) state;
                            if (stage.Started.HasValue)
                            {
                                startedParam.Value = stage.Started.Value;
                            }
                            else
                            {
                                startedParam.Value = DBNull.Value;
                            }
                            if (stage.Finished.HasValue)
                            {
                                finishedParam.Value = stage.Finished.Value;
                            }
                            else
                            {
                                finishedParam.Value = DBNull.Value;
                            }
                            timestampParam.Value = DateTime.UtcNow;
                            // No matching row means BeginStage did not record this stage; the
                            // error rolls back and is rethrown wrapped.
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("End stage did not find an existing stage row to update");
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // As in BeginStage, all exceptions, including the LoggingException above, are
                // wrapped again.
                throw new LoggingException("An error occurred while writing the end of build stage details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write the start of the action details to the log.
        /// </summary>
        /// <param name="stageId">The ID of the stage containing the action.</param>
        /// <param name="parent">The parent action</param>
        /// <param name="action">The action to be written.</param>
        public void BeginAction(Guid stageId, LogAction parent, LogAction action)
        {
            // An empty stage id or a null action writes nothing and does not save an indent level.
            if (stageId == Guid.Empty || action == null)
            {
                return;
            }

            // Saves the level in the shared map under the action id; EndAction restores it, and
            // the counter itself is not raised here.
            _indentsAtExecutionStart[action.Id] = _indent;
            var updateParentHasChildren = false;
            Guid? parentId = null;
            if (parent != null)
            {
                parentId = parent.Id;
                // Only a parent whose in-memory flag is false needs its row updated, so after its
                // first child the extra UPDATE is skipped.
                if (parent.HasChildren == false)
                {
                    updateParentHasChildren = true;
                }
            }
            
            ReOpenClosedConnection();
            try
            {
                // The type name is limited to 255 characters and also serves as the display name
                // when Name is blank.
                var typeName = action.TypeName.Truncate(255, "…");
                var name = action.Name;
                if (String.IsNullOrWhiteSpace(name))
                {
                    name = typeName;
                }
                name = name.Truncate(255, "…");
                string nameEx = null;
                // An empty or whitespace NameEx stays null and is stored as NULL; longer values
                // are cut to 2048 characters.
                if (!String.IsNullOrWhiteSpace(action.NameEx))
                {
                    nameEx = action.NameEx.Truncate(2048, "…");
                }
                
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // Check whether this is a duplicate message (from the remote agent)
                            command.CommandText = "SELECT COUNT(1) FROM Action WHERE Id=$id";
                            var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
                            idParam.Value = action.Id;
                            // COUNT(1) returns a long through ExecuteScalar; any existing row with
                            // this id counts as a duplicate.
                            var isDuplicate = Convert.ToInt64(command.ExecuteScalar());
                            if (isDuplicate > 0)
                            {
                                // Leaves without committing; nothing has been written yet, and the
                                // parent flag is not updated.
                                return;
                            }

                            // The same command is reused: the $id parameter added for the
                            // duplicate check stays bound, and only the other parameters are
                            // added.
                            command.CommandText = "INSERT INTO Action (Id, StageId, ParentId, Type, Name, NameEx, Timestamp) VALUES ($id, $stageid, $parentId, $type, $name, $nameEx, $timestamp)";
							var stageIdParam = CreateCommandParameter(command, "$stageid", DbType.Guid);
							var parentIdParam = CreateCommandParameter(command, "$parentId", DbType.Guid);
							var typeParam = CreateCommandParameter(command, "$type", DbType.String);
							var nameParam = CreateCommandParameter(command, "$name", DbType.String);
							var nameExParam = CreateCommandParameter(command, "$nameEx", DbType.String);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                            stageIdParam.Value = stageId;
                            if (parentId.HasValue)
                            {
                                parentIdParam.Value = parentId.Value;
                            }
                            else
                            {
                                parentIdParam.Value = DBNull.Value;
                            }
                            typeParam.Value = typeName;
                            nameParam.Value = name;
                            if (String.IsNullOrWhiteSpace(nameEx))
                            {
                                nameExParam.Value = DBNull.Value;
                            }
                            else
                            {
                                nameExParam.Value = nameEx;
                            }
                            timestampParam.Value = DateTime.UtcNow;
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("Begin action did not insert an action row");
                            }
                        }

                        // Runs in the same transaction as the insert, so the child row and the
                        // parent flag are committed or rolled back together.
                        if (updateParentHasChildren)
                        {
                            using (SQLiteCommand command = Connection.CreateCommand())
                            {
                                command.CommandText = "UPDATE Action SET HasChildren=$hasChildren, TimeStamp=$timestamp WHERE Id = $id;";

								var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
								var hasChildrenParam = CreateCommandParameter(command, "$hasChildren", DbType.Boolean);
								var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                                // The update needs the parent row from an earlier BeginAction; if
                                // none is found, an exception rolls back the child insert too.
                                idParam.Value = parentId;
                                hasChildrenParam.Value = true;
                                timestampParam.Value = DateTime.UtcNow;
                                if (command.ExecuteNonQuery() < 1)
                                {
                                    throw new LoggingException("Begin action did not find a existing parent action row to update");
                                }
                                // The in-memory flag is set only after the row update succeeds,
                                // which stops later siblings from repeating the UPDATE.
                                parent.HasChildren = true;
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (LoggingException)
            {
                // Errors raised by this method's own checks are passed on unchanged rather than
                // wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Any other database or conversion error is wrapped with its message and kept as
                // the inner exception.
                throw new LoggingException("An error occurred while writing the start of build action details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write the end of the action details to the log.
        /// </summary>
        /// <param name="action">The action to be written.</param>
        public void EndAction(LogAction action)
        {
            // Returns the counter to the level saved in BeginAction, or to 0 when the id has no
            // saved level; no database row is written.
            _indent = _indentsAtExecutionStart.ContainsKey(action.Id) ? _indentsAtExecutionStart[action.Id] : 0;
        }

        /// <summary>
        /// Write the start of the action execution details to the log.
        /// </summary>
        /// <param name="action">The action owning the execution.</param>
        /// <param name="parentExecution">The parent execution</param>
        /// <param name="execution">The action execution to be written.</param>
        public void BeginExecution(LogAction action, Execution execution, Execution parentExecution)
        {
            try
            {
                // Saved before the duplicate check, so a repeated execution still refreshes its
                // saved level to the current counter.
                _indentsAtExecutionStart[execution.Id] = _indent;
                ReOpenClosedConnection();

                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        // Check whether this is a duplicate message (from the remote agent)
                        string actionNameEx;
                        using (SQLiteCommand duplicateCommand = Connection.CreateCommand())
                        {
                            // A row with this execution id already present means this is a repeat,
                            // and the method returns before anything is written.
                            duplicateCommand.CommandText = "SELECT COUNT(1) FROM Execution WHERE Id=$id";
                            var idParam = CreateCommandParameter(duplicateCommand, "$id", DbType.Guid);
                            idParam.Value = execution.Id;
                            var isDuplicate = Convert.ToInt64(duplicateCommand.ExecuteScalar());
                            if (isDuplicate > 0)
                            {
                                return;
                            }

                            // Reuses the same command and parameter to read the NameEx already
                            // stored on the owning action row.
                            duplicateCommand.CommandText = "SELECT NameEx FROM Action WHERE Id=$id";
                            idParam.Value = action.Id;
                            actionNameEx = Convert.ToString(duplicateCommand.ExecuteScalar());
                        }
                        
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            command.CommandText = @"INSERT INTO Execution (Id, ActionId, Iteration, State, Result, Started, Finished, Timestamp, ParentExecutionId, IterationText, Depth, ActionNameEx)
VALUES ($id, $actionId, $iteration, $state, $result, $started, $finished, $timestamp, $parentExecutionId, $iterationText, $depth, $actionNameEx)";
							var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
							var actionIdParam = CreateCommandParameter(command, "$actionId", DbType.Guid);
							var iterationParam = CreateCommandParameter(command, "$iteration", DbType.Int32);
							var stateParam = CreateCommandParameter(command, "$state", DbType.Int32);
							var resultParam = CreateCommandParameter(command, "$result", DbType.Int32);
							var startedParam = CreateCommandParameter(command, "$started", DbType.DateTime);
							var finishedParam = CreateCommandParameter(command, "$finished", DbType.DateTime);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
							var parentExecutionIdParam = CreateCommandParameter(command, "$parentExecutionId", DbType.Guid);
							var iterationTextParam = CreateCommandParameter(command, "$iterationText", DbType.String);
							var depthParam = CreateCommandParameter(command, "$depth", DbType.Int32);
							var actionNameExParam = CreateCommandParameter(command, "$actionNameEx", DbType.String);
                            idParam.Value = execution.Id;
                            actionIdParam.Value = action.Id;
                            iterationParam.Value = execution.Iteration;
                            stateParam.Value = (int) execution.State;
                            resultParam.Value = (int) execution.Result;
                            if (execution.Started.HasValue)
                            {
                                startedParam.Value = execution.Started.Value;
                            }
                            else
                            {
                                startedParam.Value = DBNull.Value;
                            }
                            if (execution.Finished.HasValue)
                            {
                                finishedParam.Value = execution.Finished.Value;
                            }
                            else
                            {
                                finishedParam.Value = DBNull.Value;
                            }
                            timestampParam.Value = DateTime.UtcNow;
                            if (parentExecution == null)
                            {
                                parentExecutionIdParam.Value = DBNull.Value;    
                            }
                            else
                            {
                                parentExecutionIdParam.Value = parentExecution.Id;    
                            }

                            iterationTextParam.Value = execution.IterationText;
                            if (execution.IterationText == null)
                            {
                                iterationTextParam.Value = DBNull.Value;
                            }
                            else
                            {
                                iterationTextParam.Value = execution.IterationText;
                            }

                            // Depth is the counter before it is raised, so an execution's row sits
                            // one level above its own messages.
                            depthParam.Value = _indent;
                            // NULL is stored when the action's NameEx equals the value on its
                            // action row; only a differing value is stored per execution.
                            actionNameExParam.Value = action.NameEx == actionNameEx ? DBNull.Value : (object) action.NameEx;
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("Begin execution did not insert an execution row");
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }

                    // Raised after the commit succeeds; a duplicate returns earlier and leaves the
                    // counter unchanged.
                    _indent++;
                }
            }
            catch (Exception e)
            {
                // All failures, including LoggingException from the checks above, are wrapped with
                // this message.
                throw new LoggingException("An error occurred while writing the start of build action execution details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write the end of the action execution details to the log.
        /// </summary>
        /// <param name="execution">The action execution to be written.</param>
        public void EndExecution(Execution execution)
        {
            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // Started is not updated here; only state, result, finish time and
                            // timestamp change on the row written by BeginExecution.
                            command.CommandText = "UPDATE Execution SET State=$state, Result=$result, Finished=$finished, TimeStamp=$timestamp WHERE Id = $id;";

							var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
							var stateParam = CreateCommandParameter(command, "$state", DbType.Int32);
							var resultParam = CreateCommandParameter(command, "$result", DbType.Int32);
							var finishedParam = CreateCommandParameter(command, "$finished", DbType.DateTime);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                            idParam.Value = execution.Id;
                            stateParam.Value = (int) execution.State;
                            resultParam.Value = (int) execution.Result;
                            if (execution.Finished.HasValue)
                            {
                                finishedParam.Value = execution.Finished.Value;
                            }
                            else
                            {
                                finishedParam.Value = DBNull.Value;
                            }
                            timestampParam.Value = DateTime.UtcNow;
                            // No matching row means BeginExecution never recorded this execution;
                            // the error is rethrown unwrapped by the handler below.
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("End execution did not find an existing execution row to update");
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                    // Restores the level saved by BeginExecution, so any group messages left open
                    // inside the execution do not change the depth of what comes next; an unknown
                    // id gives 0.
                    _indent = _indentsAtExecutionStart.ContainsKey(execution.Id) ? _indentsAtExecutionStart[execution.Id] : 0;
                }
            }
            catch (LoggingException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new LoggingException("An error occurred while writing the end of build action execution details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write the message(s) to the log
        /// </summary>
        /// <param name="execution">The action execution to be written.</param>
        /// <param name="messages">The messages (and message groups) to be written.</param>
        public void AppendMessages(Execution execution, List<Message> messages)
        {
            // Read before writing, so the execution's HasMessages flag is updated at most once
            // while the in-memory flag stays true.
            var firstTimeHasMessages = execution.HasMessages == false;
            
            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // With more than one message the command is prepared once and then run
                            // again for each message with new parameter values.
                            var multiple = messages.Count > 1;
                            command.CommandText = @"INSERT INTO Message (ExecutionId, ParentId, Type, MessageType, Value, Timestamp, Depth)
VALUES ($executionId, $parentId, $type, $messageType, $value, $timestamp, $depth)";
							var executionIdParam = CreateCommandParameter(command, "$executionId", DbType.Guid);
							var parentIdParam = CreateCommandParameter(command, "$parentId", DbType.Int64);
							var typeParam = CreateCommandParameter(command, "$type", DbType.Int32);
							var messageTypeParam = CreateCommandParameter(command, "$messageType", DbType.Int32);
							var valueParam = CreateCommandParameter(command, "$value", DbType.String);
							var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
							var depthParam = CreateCommandParameter(command, "$depth", DbType.Int32);
                            foreach (var message in messages)
                            {
                                var increaseIndentAfterInsert = false;
                                int type;
                                // Row Type codes: 0 for a plain message, 1 for a group begin, 2
                                // for a group end.
                                var group = message as MessageGroup;
                                if (group != null)
                                {
                                    if (group.GroupType == MessageGroupType.Begin)
                                    {
                                        // The counter is raised before the insert, so a
                                        // group-begin row and the messages inside it share a
                                        // depth; for example, at counter 2 the begin row and its
                                        // children get Depth 3.
                                        type = 1;
                                        increaseIndentAfterInsert = true;
                                        _indent += 1;
                                    }
                                    else
                                    {
                                        // The counter is lowered before the insert, so the
                                        // group-end row gets the depth outside the group, for
                                        // example 2 after children at 3.
                                        type = 2;
                                        _indent -= 1;
                                    }
                                }
                                else
                                {
                                    type = 0;
                                }
                                executionIdParam.Value = execution.Id;
                                if (message.ParentId.HasValue)
                                {
                                    parentIdParam.Value = message.ParentId.Value;
                                }
                                else
                                {
                                    parentIdParam.Value = DBNull.Value;
                                }
                                typeParam.Value = type;
                                messageTypeParam.Value = (int) message.MessageType;
                                valueParam.Value = message.Text;
                                // A message that has a timestamp is stored with the current UTC
                                // time, and one without a timestamp gets NULL.
                                if (message.TimeStamp.HasValue)
                                {
                                    timestampParam.Value = DateTime.UtcNow;
                                }
                                else
                                {
                                    timestampParam.Value = DBNull.Value;
                                }
                                depthParam.Value = _indent;
                                // Prepare runs only on the first pass; clearing the flag stops it
                                // from running again for later messages.
                                if (multiple)
                                {
                                    command.Prepare();
                                    multiple = false;
                                }
                                if (command.ExecuteNonQuery() < 1)
                                {
                                    throw new LoggingException("Append message did not insert a message row");
                                }
                                if (increaseIndentAfterInsert)
                                {
                                    // Only group-begin messages get their new row id copied back,
                                    // so later messages can use it as their ParentId.
                                    message.Id = Connection.LastInsertRowId;
                                }
                            }
                        }

                        // Runs even when the message list is empty, so a first call with no
                        // messages still marks the execution as having messages.
                        if (firstTimeHasMessages)
                        {
                            using (SQLiteCommand command = Connection.CreateCommand())
                            {
                                command.CommandText = "UPDATE Execution SET HasMessages=$hasMessages, TimeStamp=$timestamp WHERE Id = $id;";
								var idParam = CreateCommandParameter(command, "$id", DbType.Guid);
								var hasMessagesParam = CreateCommandParameter(command, "$hasMessages", DbType.Boolean);
								var timestampParam = CreateCommandParameter(command, "$timestamp", DbType.DateTime);
                                idParam.Value = execution.Id;
                                hasMessagesParam.Value = true;
                                timestampParam.Value = DateTime.UtcNow;
                                if (command.ExecuteNonQuery() < 1)
                                {
                                    throw new LoggingException("Append Message did not find an existing execution row to update");
                                }
                                // The in-memory flag is set only after the row update succeeds,
                                // which stops later calls from repeating the UPDATE.
                                execution.HasMessages = true;
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (LoggingException)
            {
                // This method's own LoggingException is rethrown unchanged; other exceptions are
                // wrapped below.
                throw;
            }
            catch (Exception e)
            {
                throw new LoggingException("An error occurred while writing action message details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write the metric rows to the log.
        /// </summary>
        /// <param name="stageId">The ID of the stage containing the metrics.</param>
        /// <param name="metrics">The metric values.</param>
        public void AppendMetrics(Guid stageId, List<Metric> metrics)
        {
            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // As in AppendMessages, Prepare is called only on the first of several
                            // metrics.
                            var multiple = metrics.Count > 1;
                            foreach (var metric in metrics)
                            {
                                // Category and name are each limited to 128 characters with an
                                // ellipsis before they are inserted.
                                var category = metric.Category.Truncate(128, "…");
                                var name = metric.Name.Truncate(128, "…");

                                // The text and parameters are set again for every metric, which is
                                // why the parameter list is cleared at the end of each pass.
                                command.CommandText = "INSERT INTO Metric (StageId, ExecutionId, Category, Name, Value, Type) VALUES ($stageId, $executionId, $category, $name, $value, $type)";
                            var stageIdParam = CreateCommandParameter(command, "$stageId", DbType.Guid);
                            var executionIdParam = CreateCommandParameter(command, "$executionId", DbType.Guid);
							var categoryParam = CreateCommandParameter(command, "$category", DbType.String);
							var nameParam = CreateCommandParameter(command, "$name", DbType.String);
							var valueParam = CreateCommandParameter(command, "$value", DbType.Decimal);
							var typeParam = CreateCommandParameter(command, "$type", DbType.Int32);
                            stageIdParam.Value = stageId;
                            // Each metric row is tied to the given stage and to the execution id
                            // carried on the metric.
                            executionIdParam.Value = metric.ExecutionId;
                            categoryParam.Value = category;
                            nameParam.Value = name;
                            valueParam.Value = metric.Value;
                            typeParam.Value = (int) metric.Type;
                            if (multiple)
                            {
                                command.Prepare();
                                multiple = false;
                            }
                            if (command.ExecuteNonQuery() < 1)
                            {
                                throw new LoggingException("Append metric did not insert a metric row");
                            }
                            // Clearing the parameters lets the next pass add $stageId and the
                            // others again without duplicate names.
                            command.Parameters.Clear();
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure rolls back every metric in the batch and is wrapped here, including
                // LoggingException.
                throw new LoggingException("An error occurred while writing metric details to the build log: " + e.Message, e);
            }
        }

        /// <summary>
        /// Update an existing log metric with a new value.
        /// </summary>
        /// <param name="metricIdValues">The IDs of the metric values to be updated, along with their new value.</param>
        public void UpdateMetrics(List<(int metricId, decimal value)> metricIdValues)
        {
            ReOpenClosedConnection();
            try
            {
                // Be a good database citizen
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand command = Connection.CreateCommand())
                        {
                            // An empty list runs no updates and commits an empty transaction.
                            var multiple = metricIdValues.Count > 1;
                            foreach ((int metricId, decimal value) metricIdValue in metricIdValues)
                            {
                                var metricId = metricIdValue.metricId;
                                var value = metricIdValue.value;

                                // Each update matches a Metric row by its integer id and replaces
                                // only the Value column.
                                command.CommandText = "UPDATE Metric SET Value=$value WHERE Id = $id;";
                                var idParam = CreateCommandParameter(command, "$id", DbType.Int32);
                                var valueParam = CreateCommandParameter(command, "$value", DbType.Decimal);
                                idParam.Value = metricId;
                                valueParam.Value = value;
                                if (multiple)
                                {
                                    command.Prepare();
                                    multiple = false;
                                }
                                if (command.ExecuteNonQuery() < 1)
                                {
                                    // An id with no row rolls back the whole batch, so earlier
                                    // updates in the list are undone too.
                                    throw new LoggingException("Update metric did not find an existing metric row to update");
                                }
                                // Cleared so the next pass can add $id and $value again under the
                                // same names.
                                command.Parameters.Clear();
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged through the process logger and not rethrown, so a caller
                // cannot tell that the batch was rolled back.
                _log.Error("Logging", "An error occurred while updating metrics in the build log: " + e.ToDetailedString());
            }
        }
    }
}

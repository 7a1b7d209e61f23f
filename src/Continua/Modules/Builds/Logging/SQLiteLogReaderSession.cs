/*
 * Reads a build log from a SQLite database and turns its Stage, Action, Execution and Message rows
 * into DTOs for callers and visitors. The constructor opens the connection for reading and caches
 * the schema version, which later decides which optional columns GetActions selects and reads.
 * Most query methods first call ReOpenClosedConnection, build parameterised SQL, and merge or
 * reorder the rows they read. Walk drives a depth-first traversal: stages, then top-level actions,
 * each execution's message tree, then child actions, calling the visitor at each step. The
 * traversal shares _walkStartTime and _walkTimeout with ThrowIfTimedOut, which aborts the walk
 * through a TimeoutException that Walk turns into a false result.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using System.Text;

namespace Continua.Modules.Builds.Logging
{
    /// <summary>
    /// Provides the capability to read and analyze log data stored in a SQLite database
    /// </summary>
    public class SQLiteLogReaderSession : SQLiteLogSession, ILogReaderSession
    {
        /// <summary>
        /// Seconds added to every lastUpdate filter in GetActions, GetExecutions and GetMessages,
        /// moving the cut-off back so rows stamped shortly before the caller's last poll are
        /// returned again; for example, a lastUpdate of 12:00:30 compares against 12:00:20.
        /// GetStages does not apply it.
        /// </summary>
        private const int _lastUpdateToleranceInSeconds = -10;
        /// <summary>
        /// Schema version read from the Version table, or 0 when there is no row or the value is
        /// null. GetActions uses it to gate the extra ActionNameEx column, and
        /// ReOpenClosedConnection reads it again while it is still 0.
        /// </summary>
        private int _versionOnCreate;
        private DateTime _walkStartTime;
        /// <summary>
        /// TimeSpan.MinValue means no walk has set a timeout, so ThrowIfTimedOut does nothing until
        /// Walk assigns a real value.
        /// </summary>
        private TimeSpan _walkTimeout = TimeSpan.MinValue;
        /// <summary>
        /// Number of rows past a page that GetMessages counts before flagging that many more exist,
        /// and the LIMIT used by GetTailMessages.
        /// </summary>
        private const int _tailCount = 50;

        #region Constructor

        /// <summary>
        /// The connection is opened and the version read right away, so the database must be
        /// readable when the session is constructed.
        /// </summary>
        public SQLiteLogReaderSession(string folder, ILogger log)
            : base(folder, log)
        {
            Open(LogAccessType.ForReading);

            _versionOnCreate = VersionOnCreate();
        }

        /// <summary>
        /// Reopens only when the base class has cleared Connection. It retries the version read
        /// while the cached value is 0, so a version row written after the first read is still
        /// picked up.
        /// </summary>
        public override void ReOpenClosedConnection()
        {
            if (Connection == null)
                Open(LogAccessType.ForReading);

            if (_versionOnCreate == 0)
                _versionOnCreate = VersionOnCreate();
        }

        /// <summary>
        /// ExecuteScalar yields the first column of the first row, so an empty Version table gives
        /// 0 rather than an error. The unboxing cast expects the stored value to come back as an
        /// Int32.
        /// </summary>
        private int VersionOnCreate()
        {
            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                string sql = "SELECT VersionOnCreate FROM [Version]";
                cmd.CommandText = sql;

                object versionOnCreate = cmd.ExecuteScalar();

                if (versionOnCreate == null || versionOnCreate == DBNull.Value)
                    return 0;

                return (int)versionOnCreate;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// When lastUpdate is given it takes precedence and unFinishedOnly is ignored. Rows are
        /// ordered by start time, or by finish time for stages that never started.
        /// </summary>
        public IList<StageDTO> GetStages(bool unFinishedOnly = false, DateTime? lastUpdate = null)
        {
            List<StageDTO> stages = new List<StageDTO>();

            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                string sql = "SELECT Id, Name, [Order], State, Started, Finished, TimeStamp FROM [Stage]";

                if (lastUpdate != null)
                {
                    sql = sql + " WHERE TimeStamp > @p1";
                    cmd.Parameters.AddWithValue("@p1", lastUpdate.Value);
                }
                else if (unFinishedOnly)
                    sql = sql + " WHERE Finished IS NULL";

                sql = sql + " ORDER BY CASE WHEN Started IS NULL THEN Finished ELSE Started END";

                cmd.CommandText = sql;

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        StageDTO stage = new StageDTO();
                        stage.Id = rdr.GetGuid(0);
                        stage.Name = rdr.GetString(1);
                        // Names wrapped in "_._" mark special stages; the three marker characters
                        // are stripped from each end, so "_._Setup_._" (length 11) becomes
                        // Substring(3, 5) = "Setup" with IsSpecial set.
                        if (stage.Name.StartsWith("_._") && stage.Name.EndsWith("_._"))
                        {
                            stage.Name = stage.Name.Substring(3, stage.Name.Length - 6);
                            stage.IsSpecial = true;
                        }
                        stage.Order = rdr.GetInt32(2);
                        stage.State = (BuildState)rdr.GetInt32(3);

                        if (!rdr.IsDBNull(4))
                            stage.Started = rdr.GetDateTime(4);

                        if (!rdr.IsDBNull(5))
                            stage.Finished = rdr.GetDateTime(5);

                        if (!rdr.IsDBNull(6))
                            stage.TimeStamp = rdr.GetDateTime(6);

                        stages.Add(stage);
                    }

                    return stages;
                }
            }
        }

        /// <summary>
        /// Uses Connection as it stands, so the caller must already have an open connection. It
        /// returns Guid.Empty when no stage has the name, and the first matching row's Id when
        /// several do.
        /// </summary>
        public Guid GetNamedStageId(string stageName)
        {
            Guid ret = Guid.Empty;

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                cmd.Parameters.AddWithValue("@p1", stageName);
                cmd.CommandText = "SELECT Id FROM [Stage] Where Name = @p1";

                SQLiteDataReader rdr = cmd.ExecuteReader();

                if (rdr.Read())
                    ret = rdr.GetGuid(0);

                return ret;
            }
        }

        /// <summary>
        /// Returns null when no stage matches. Unlike GetStages, it does not select TimeStamp, so
        /// that property keeps its default here.
        /// </summary>
        public StageDTO GetNamedStage(string stageName)
        {
            StageDTO stage = null;

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                cmd.Parameters.AddWithValue("@p1", stageName);
                cmd.CommandText = "SELECT Id, Name, [Order], State, Started, Finished FROM [Stage] Where Name = @p1";

                SQLiteDataReader rdr = cmd.ExecuteReader();

                if (rdr.Read())
                {
                    stage = new StageDTO();
                    stage.Id = rdr.GetGuid(0);
                    stage.Name = rdr.GetString(1);
                    if (stage.Name.StartsWith("_._") && stage.Name.EndsWith("_._"))
                    {
                        stage.Name = stage.Name.Substring(3, stage.Name.Length - 6);
                        stage.IsSpecial = true;
                    }
                    stage.Order = rdr.GetInt32(2);
                    stage.State = (BuildState)rdr.GetInt32(3);

                    if (!rdr.IsDBNull(4))
                        stage.Started = rdr.GetDateTime(4);

                    if (!rdr.IsDBNull(5))
                        stage.Finished = rdr.GetDateTime(5);
                }

                return stage;
            }
        }

        /// <summary>
        /// The LEFT JOIN yields one row per execution, or a single row with null execution columns
        /// for an action that has none. When parentExecutionId is null, the IS NULL test also
        /// matches those null rows, so actions without executions appear only in that case. Rows
        /// are merged by action id, and each row's execution is appended to its action.
        /// </summary>
        public IList<ActionDTO> GetActions(Guid stageId, Guid? parentId, Guid? parentExecutionId, DateTime? lastUpdate = null)
        {
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder(
                    "SELECT Action.Id, Action.Name, Action.NameEx, Action.Type, Execution.Id AS ExecutionId, Execution.Iteration, Execution.State, Execution.Result, Execution.Started, Execution.Finished, Action.HasChildren, Execution.HasMessages, Action.TimeStamp, Execution.IterationText, Execution.Depth"
                    );

                // From schema version 2, ActionNameEx is selected as column 15. It is only read
                // when the version is above 2, further down.
                if (_versionOnCreate > 1)
                    sql.Append(", ActionNameEx");

                sql.Append(
                    " FROM [Action]"
                    + " LEFT JOIN [Execution] ON Action.Id = Execution.ActionId"
                    + " WHERE Action.StageId = @p1"
                    );

                cmd.Parameters.AddWithValue("@p1", stageId);

                if (parentId.HasValue)
                {
                    sql.Append(" AND Action.ParentId = @p2");
                    cmd.Parameters.AddWithValue("@p2", parentId.Value);
                }
                else
                    sql.Append(" AND Action.ParentId IS NULL");

                if (parentExecutionId.HasValue)
                {
                    sql.Append(" AND Execution.ParentExecutionId = @p3");
                    cmd.Parameters.AddWithValue("@p3", parentExecutionId.Value);
                }
                else
                    sql.Append(" AND Execution.ParentExecutionId IS NULL");

                if (lastUpdate != null)
                {
                    sql.Append(" AND (Action.TimeStamp > @p4 OR Execution.TimeStamp > @p4)");
                    // When several executions join, a row is kept if either the action or the
                    // execution timestamp is newer than the cut-off, which includes the tolerance.
                    cmd.Parameters.AddWithValue("@p4", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));
                }

                // Sorting by execution start means each action's Executions list is filled in
                // start order as rows arrive.
                sql.Append(" ORDER BY Execution.Started");

                cmd.CommandText = sql.ToString();

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    Dictionary<Guid, ActionDTO> actions = new Dictionary<Guid, ActionDTO>();

                    while (rdr.Read())
                    {
                        Guid id = rdr.GetGuid(0);

                        // An action with several executions arrives as several rows; the first row
                        // creates the DTO and later rows reuse it.
                        ActionDTO action = actions.ContainsKey(id)
                            ? actions[id]
                            : (actions[id] = new ActionDTO(id, rdr.GetString(1)));

                        // The action-level fields are rewritten from every row. They hold the same
                        // action columns, so the last row's values win with no change in meaning.
                        action.NameEx = rdr.IsDBNull(2) ? action.Name : rdr.GetString(2);

                        action.TypeName = rdr.GetString(3);

                        // A null HasChildren column is read as false instead of throwing.
                        action.HasChildren = !rdr.IsDBNull(10) && rdr.GetBoolean(10);

                        if (!rdr.IsDBNull(12))
                            action.TimeStamp = rdr.GetDateTime(12);

                        // A null Execution.Id means the LEFT JOIN found no execution, so the
                        // action is returned without adding one.
                        if (!rdr.IsDBNull(4))
                        {
                            ExecutionDTO execution = new ExecutionDTO();

                            execution.Id = rdr.GetGuid(4);

                            execution.Iteration = rdr.GetInt32(5);

                            execution.State = (ActionState)rdr.GetInt32(6);

                            execution.Result = (SteppingActionResult)rdr.GetInt32(7);

                            if (!rdr.IsDBNull(8))
                                execution.Started = rdr.GetDateTime(8);

                            if (!rdr.IsDBNull(9))
                                execution.Finished = rdr.GetDateTime(9);

                            execution.HasMessages = !rdr.IsDBNull(11) && rdr.GetBoolean(11);

                            if (!rdr.IsDBNull(13))
                                execution.IterationText = rdr.GetString(13);

                            if (!rdr.IsDBNull(14))
                                execution.Depth = rdr.GetInt32(14);

                            // On schema versions above 2, a non-null per-execution ActionNameEx
                            // overrides the NameEx set above. The last execution row read
                            // therefore decides the final value.
                            if (_versionOnCreate > 2 && !rdr.IsDBNull(15))
                                action.NameEx = rdr.GetString(15);



                            action.Executions.Add(execution);
                        }
                    }

                    return actions.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Reads a single table, yet rows are still keyed by id, so a repeated id updates one DTO
        /// instead of adding a second. The Iteration value is taken only when an id is first seen.
        /// </summary>
        public IList<ExecutionDTO> GetExecutions(Guid actionId, Guid? parentExecutionId, DateTime? lastUpdate = null)
        {
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder(
                    "SELECT Execution.Id, Execution.Iteration, Execution.State, Execution.Result, Execution.Started, Execution.Finished, Execution.TimeStamp, Execution.IterationText,\tExecution.Depth"
                    + "\r\nFROM [Execution]"
                    + "\r\nWHERE Execution.ActionId = @p1"
                    );

                cmd.Parameters.AddWithValue("@p1", actionId);

                if (parentExecutionId.HasValue)
                {
                    sql.Append(" AND Execution.ParentExecutionId = @p2");
                    cmd.Parameters.AddWithValue("@p2", parentExecutionId.Value);
                }
                else
                    sql.Append(" AND Execution.ParentExecutionId IS NULL");

                if (lastUpdate != null)
                {
                    sql.Append(" AND (Execution.TimeStamp > @p3)");
                    // Same ten-second widening of the lastUpdate cut-off as in GetActions, applied
                    // to the execution timestamp alone.
                    cmd.Parameters.AddWithValue("@p3", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));
                }

                sql.Append(" ORDER BY Execution.Started");

                cmd.CommandText = sql.ToString();

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    Dictionary<Guid, ExecutionDTO> executions = new Dictionary<Guid, ExecutionDTO>();

                    while (rdr.Read())
                    {
                        Guid id = rdr.GetGuid(0);

                        ExecutionDTO execution = executions.ContainsKey(id)
                            ? executions[id]
                            : (executions[id] = new ExecutionDTO(id, rdr.GetInt32(1)));

                        execution.State = (ActionState)rdr.GetInt32(2);

                        execution.Result = (SteppingActionResult)rdr.GetInt32(3);

                        if (!rdr.IsDBNull(4))
                            execution.Started = rdr.GetDateTime(4);

                        if (!rdr.IsDBNull(5))
                            execution.Finished = rdr.GetDateTime(5);

                        if (!rdr.IsDBNull(6))
                            execution.TimeStamp = rdr.GetDateTime(6);

                        if (!rdr.IsDBNull(7))
                            execution.IterationText = rdr.GetString(7);

                        if (!rdr.IsDBNull(8))
                            execution.Depth = rdr.GetInt32(8);
                    }

                    return executions.Values.ToList();
                }
            }
        }


        //This method is used to get all the error and warning messages
        public IList<LogMessageDTO> GetAllErrorAndWarningMessages()
        {
            //Ensures SQLite connection is open
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                // Keeps only rows with Type 0 and MessageType 3, 4 or 5, ordered by Id, which
                // gives insertion order. The joins walk from message to execution, action and
                // stage so that each message carries its stage and action names.
                string selectQuery = "SELECT Message.Id, Stage.Name AS StageName, [Action].Name AS ActionName, [Action].NameEx AS ExpandedActionName, Message.MessageType, Message.Value, Message.[TimeStamp], Message.Depth" +
                    "\r\nFROM Message " +
                    "\r\nLEFT JOIN Execution ON Message.ExecutionId = Execution.Id" +
                    "\r\nLEFT JOIN [Action] ON Execution.ActionId = [Action].Id" +
                    "\r\nLEFT JOIN Stage ON [Action].StageId = Stage.Id" +
                    "\r\nWHERE Message.Type = 0 AND Message.MessageType > 2 AND Message.MessageType < 6" +
                    "\r\nORDER BY Message.Id";


                //Building the SQL command from the string
                cmd.CommandText = selectQuery;

                //Executing the reader query
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    List<LogMessageDTO> logMessageList = new List<LogMessageDTO>();

                    while (rdr.Read())
                    {
                        long messageID = rdr.GetInt64(0);
                        string stageName = rdr.GetString(1);
                        string actionName = rdr.GetString(2);
                        // A missing expanded name falls back to the plain action name, and a null
                        // Depth is reported as -1.
                        string expandedActionName = rdr.IsDBNull(3) ? actionName : rdr.GetString(3);
                        int messageType = rdr.GetInt32(4);
                        string message = rdr.GetString(5);
                        DateTime? messageDateTime = rdr.IsDBNull(6) ? null : (DateTime?)rdr.GetDateTime(6);
                        int messageDepth = rdr.IsDBNull(7) ? -1 : rdr.GetInt32(7);

                        logMessageList.Add(new LogMessageDTO(messageID, message, (MessageStatusType)messageType, actionName, expandedActionName, stageName, messageDateTime, messageDepth));
                    }

                    return logMessageList;
                }
            }
        }


        //This method is used to get the last X messages from the message table
        public IList<LogMessageDTO> GetLastXMessages(int messageCount)
        {
            //Ensures SQLite connection is open
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                // The newest messageCount rows are taken by sorting on Id descending with LIMIT.
                // messageCount is an int, so only a number is formatted into the SQL. SQLite
                // treats a negative LIMIT as no limit.
                string selectQuery = string.Format("SELECT Message.Id, Stage.Name AS StageName, [Action].Name AS ActionName, [Action].NameEx AS ExpandedActionName, Message.MessageType, Message.Value, Message.[TimeStamp], Message.Depth" +
                "\r\nFROM Message " +
                "\r\nLEFT JOIN Execution ON Message.ExecutionId = Execution.Id" +
                "\r\nLEFT JOIN [Action] ON Execution.ActionId = [Action].Id" +
                "\r\nLEFT JOIN Stage ON [Action].StageId = Stage.Id" +
                "\r\nWHERE Message.Type < 2 AND Message.MessageType < 6" +
                "\r\nORDER BY Message.Id DESC" +
                "\r\nLIMIT {0}", messageCount);


                //Building the SQL command from the string
                cmd.CommandText = selectQuery;

                //Executing the reader query
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    List<LogMessageDTO> logMessageList = new List<LogMessageDTO>();

                    while (rdr.Read())
                    {
                        long messageID = rdr.GetInt64(0);
                        string stageName = rdr.GetString(1);
                        string actionName = rdr.GetString(2);
                        string expandedActionName = rdr.IsDBNull(3) ? actionName : rdr.GetString(3);
                        int messageType = rdr.GetInt32(4);
                        string message = rdr.GetString(5);
                        DateTime? messageDateTime = rdr.IsDBNull(6) ? null : (DateTime?)rdr.GetDateTime(6);
                        int messageDepth = rdr.IsDBNull(7) ? -1 : rdr.GetInt32(7);

                        logMessageList.Add(new LogMessageDTO(messageID, message, (MessageStatusType)messageType, actionName, expandedActionName, stageName, messageDateTime, messageDepth));
                    }
                    // Puts the rows back into ascending Id order. For example, with ids 1 to 100
                    // and a count of 3, the rows read are 100, 99, 98 and the result is 98, 99,
                    // 100.
                    logMessageList.Reverse();
                    return logMessageList;
                }
            }
        }

        /// <summary>
        /// Returns one page of sibling messages under parentId, plus flags on the last returned
        /// message that tell the caller whether more rows follow. Paging is done while reading
        /// instead of in SQL, so every row from the first is read and counted.
        /// </summary>
        public IList<Message> GetMessages(Guid executionId, long? parentId, int startRow = 0, int batchSize = int.MaxValue,
            DateTime? lastUpdate = null)
        {
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                // A null parentId selects top-level messages, and WalkMessages passes each group's
                // id to fetch that group's children.
                string parentWhere = parentId.HasValue ? "ParentId = @p1" : "ParentId IS NULL";
                string lastUpdateWhere = lastUpdate != null ? " AND TimeStamp > @p2" : string.Empty;
                string sql =
                    "SELECT [Id], [ParentId], [Type], [MessageType], [Value], [TimeStamp], Depth" +
                    "\r\nFROM [Message]" +
                    "\r\nWHERE ExecutionId = @p0 AND " + parentWhere + lastUpdateWhere +
                    "\r\nORDER BY [Id]";

                cmd.CommandText = sql;

                cmd.Parameters.AddWithValue("@p0", executionId);

                if (parentId.HasValue)
                    cmd.Parameters.AddWithValue("@p1", parentId.Value);

                if (lastUpdate != null)
                    cmd.Parameters.AddWithValue("@p2", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));

                // endRow becomes the smallest multiple of batchSize above startRow. For example,
                // startRow 150 with batchSize 100 gives 200, so rows 151 to 200 are returned.
                // batchSize must be positive for this loop to end.
                int endRow = batchSize;

                while (endRow <= startRow)
                    endRow += batchSize;

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    List<Message> messages = new List<Message>();

                    int rows = 0;
                    int tailCount = 0;
                    bool extraRecords = false;

                    while (rdr.Read())
                    {
                        // Rows are counted before the Type check below, so rows of an unmapped
                        // type still take up slots in the page.
                        if (++rows <= startRow)
                            continue;

                        // Rows past the page are only counted. The first one sets tailCount to 1;
                        // the second marks the last returned message with AdditionalMessagesExist;
                        // reaching 51 extra rows sets TailCountPlusMessagesExist and stops
                        // reading.
                        if (endRow > -1 && rows > endRow)
                        {
                            if (tailCount > 0)
                            {
                                tailCount++;

                                if (!extraRecords)
                                {
                                    var message = messages.LastOrDefault();
                                    if (message != null)
                                        message.AdditionalMessagesExist = true;
                                    extraRecords = true;
                                }

                                if (tailCount <= _tailCount)
                                    continue;

                                // Reached only when tailCount is 51, meaning more than _tailCount
                                // rows lie beyond the page. For example, with batchSize 100 and
                                // 151 rows, the hundredth message gets both flags.
                                Message lastMessage = messages.LastOrDefault();
                                if (lastMessage != null)
                                    lastMessage.TailCountPlusMessagesExist = true;

                                break;
                            }

                            tailCount++;
                            continue;
                        }

                        long id = rdr.GetInt64(0);

                        long? parent = !rdr.IsDBNull(1) ? (long?)rdr.GetInt64(1) : null;

                        int type = rdr.GetInt32(2);

                        int messageType = rdr.GetInt32(3);

                        string value = rdr.GetString(4);

                        DateTime? timeStamp = !rdr.IsDBNull(5) ? (DateTime?)rdr.GetDateTime(5) : null;
                        int depth = rdr.IsDBNull(6) ? -1 : rdr.GetInt32(6);

                        // Simple rows become plain messages. Informational and Error rows become
                        // group begin and group end markers. A row of any other Type is skipped.
                        if (type == (int)MessageType.Simple)
                            messages.Add(new Message(id, parent, (MessageStatusType)messageType, value, timeStamp, depth));
                        else if (type == (int)MessageType.Informational)
                            messages.Add(new MessageGroup(id, parent, MessageGroupType.Begin, (MessageStatusType)messageType, value, timeStamp, depth));
                        else if (type == (int)MessageType.Error)
                            messages.Add(new MessageGroup(id, parent, MessageGroupType.End, (MessageStatusType)messageType, value, timeStamp, depth));
                    }

                    // A single row past the page is also more after the last returned message.
                    if (tailCount > 0 && !extraRecords)
                    {
                        // When exactly one row lies past the page, the flag was not set inside the
                        // loop. This sets AdditionalMessagesExist in that case too.
                        var message = messages.LastOrDefault();
                        if (message != null)
                            message.AdditionalMessagesExist = true;
                    }

                    return messages;
                }
            }
        }

        /// <summary>
        /// Returns the last _tailCount messages under one parent. It reads them newest first with
        /// LIMIT and reverses them into ascending Id order. There is no paging or lastUpdate filter
        /// here.
        /// </summary>
        public IList<Message> GetTailMessages(Guid executionId, long? parentId)
        {
            ReOpenClosedConnection();

            using (SQLiteCommand cmd = Connection.CreateCommand())
            {
                string parentWhere = parentId.HasValue ? "ParentId = @p1" : "ParentId IS NULL";

                string sql =
                    "SELECT [Id], [ParentId], [Type], [MessageType], [Value], [TimeStamp], Depth" +
                    "\r\nFROM [Message]" +
                    "\r\nWHERE ExecutionId = @p0 AND " + parentWhere +
                    "\r\nORDER BY [Id] DESC" +
                    "\r\nLIMIT " + _tailCount;

                cmd.CommandText = sql;

                cmd.Parameters.AddWithValue("@p0", executionId);

                if (parentId.HasValue)
                    cmd.Parameters.AddWithValue("@p1", parentId.Value);

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    List<Message> messages = new List<Message>();

                    while (rdr.Read())
                    {
                        long id = rdr.GetInt64(0);

                        long? parent = !rdr.IsDBNull(1) ? (long?)rdr.GetInt64(1) : null;

                        int type = rdr.GetInt32(2);

                        int messageType = rdr.GetInt32(3);

                        string value = rdr.GetString(4);

                        DateTime? timeStamp = !rdr.IsDBNull(5) ? (DateTime?)rdr.GetDateTime(5) : null;
                        int depth = rdr.IsDBNull(6) ? -1 : rdr.GetInt32(6);

                        if (type == (int)MessageType.Simple)
                            messages.Add(new Message(id, parent, (MessageStatusType)messageType, value, timeStamp, depth));
                        else if (type == (int)MessageType.Informational)
                            messages.Add(new MessageGroup(id, parent, MessageGroupType.Begin, (MessageStatusType)messageType, value, timeStamp, depth));
                        else if (type == (int)MessageType.Error)
                            messages.Add(new MessageGroup(id, parent, MessageGroupType.End, (MessageStatusType)messageType, value, timeStamp, depth));
                    }

                    messages.Reverse();

                    return messages;
                }
            }
        }

        /// <summary>
        /// Depth-first walk of one level of actions. For each action, the visitor sees the action,
        /// then each execution followed by its message tree and its child actions, and finally
        /// OnActionComplete. The timeout is checked only after an action is fully walked, including
        /// everything nested under it.
        /// </summary>
        private void WalkActions(StageDTO stage, ActionDTO parent, ExecutionDTO parentExecution, ILogVisitor visitor)
        {
            Guid? parentId = parent != null ? (Guid?)parent.Id : null;
            Guid? parentExecutionId = parentExecution != null ? (Guid?)parentExecution.Id : null;

            // A null parent and null parent execution fetch only top-level actions, including
            // those with no executions. Recursive calls pass the current action and execution so
            // that only their children are fetched.
            foreach (ActionDTO action in GetActions(stage.Id, parentId, parentExecutionId))
            {
                visitor.OnAction(stage, action);

                foreach (ExecutionDTO execution in action.Executions)
                {
                    visitor.OnExecution(stage, action, execution);

                    // Messages are visited before child actions. Passing null starts from the
                    // execution's top-level messages.
                    this.WalkMessages(stage, action, execution, null, visitor);

                    this.WalkActions(stage, action, execution, visitor);
                }
                visitor.OnActionComplete(stage, action);


                ThrowIfTimedOut();
            }
        }

        /// <summary>
        /// Visits the messages under parent in Id order. Each group-begin message leads to a
        /// recursive call for its children; end markers and plain messages are visited without
        /// recursion.
        /// </summary>
        private void WalkMessages(StageDTO stage, ActionDTO action, ExecutionDTO execution, Message parent,
            ILogVisitor visitor)
        {
            long? parentId = parent != null ? (long?)parent.Id : null;

            // GetMessages is called with its default batch size, so the whole level comes back in
            // one page.
            foreach (Message msg in GetMessages(execution.Id, parentId))
            {
                visitor.OnMessage(stage, action, execution, msg);

                MessageGroup group = msg as MessageGroup;

                if (group != null)
                {
                    if (group.GroupType == MessageGroupType.Begin)
                        this.WalkMessages(stage, action, execution, group, visitor);
                }

                ThrowIfTimedOut();
            }
        }

        /// <summary>
        /// Records the start time and timeout in fields that ThrowIfTimedOut reads during the
        /// nested calls. It returns false when the timeout cuts the walk short, and the visitor
        /// calls already made are not undone. Only TimeoutException is caught, so one thrown by the
        /// visitor also yields false, while any other exception propagates.
        /// </summary>
        public bool Walk(ILogVisitor visitor, TimeSpan timeout)
        {
            try
            {
                _walkTimeout = timeout;
                _walkStartTime = DateTime.Now;

                // Stages come back unfiltered, ordered by start time, falling back to finish time.
                foreach (StageDTO stage in GetStages())
                {
                    visitor.OnStage(stage);

                    this.WalkActions(stage, null, null, visitor);

                    visitor.OnStageComplete(stage);

                    ThrowIfTimedOut();
                }

                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws once the elapsed time since Walk began reaches the timeout. For example, with a
        /// 30-second timeout started at 10:00:00, the first check at or after 10:00:30 throws. A
        /// zero timeout throws at the first check, after the first message or action has already
        /// been visited.
        /// </summary>
        private void ThrowIfTimedOut()
        {
            if (_walkTimeout > TimeSpan.MinValue && (DateTime.Now - _walkStartTime) >= _walkTimeout)
                throw new TimeoutException();
        }

        #endregion
    }
}

/*
 * Reads a build log kept in a SQL Server CE database and returns its stages, actions with their
 * executions, and messages as DTOs. The constructor opens the connection for reading and caches
 * the stored VersionOnCreate, which decides whether action and execution queries filter by parent
 * execution. Incremental queries take a lastUpdate time; actions, executions and messages move
 * that cutoff back by a fixed tolerance, while stages use it as given. Walk drives a visitor
 * depth-first through stages, actions, executions and messages, checking a shared deadline after
 * each item and returning false once it passes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
	public class SqlCeLogReaderSession : SqlCeLogSession, ILogReaderSession
	{
		#region Constructors

		/// <summary>
		/// The version lookup runs after Open because GetVersionOnCreate queries through
		/// Connection.
		/// </summary>
		public SqlCeLogReaderSession(String folder, ILogger log)
			: base(folder, log)
		{
			Open(LogAccessType.ForReading);
			_versionOnCreate = GetVersionOnCreate();
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Reopens when Connection is null and retries the version lookup while the cached value is
		/// still 0, so a session whose Version row was absent at construction picks it up later.
		/// </summary>
		public override void ReOpenClosedConnection()
		{
			if (Connection == null)
				Open(LogAccessType.ForReading);

			if (_versionOnCreate == 0) _versionOnCreate = GetVersionOnCreate();
		}

		/// <summary>
		/// Returns 0 when the Version table has no row or holds NULL; 0 counts as 3 or below, so
		/// GetActions and GetExecutions then skip parent-execution filtering.
		/// </summary>
		private int GetVersionOnCreate()
		{
			using (var command = Connection.CreateCommand())
			{
				String sql = "SELECT VersionOnCreate FROM [Version]";
				command.CommandText = sql;
				object oResult = command.ExecuteScalar();
				if (oResult == null || oResult == DBNull.Value) return 0;
				return (int)oResult;
			}
		}

		/// <summary>
		/// When lastUpdate is given it replaces the unFinishedOnly filter, so passing both returns
		/// every stage changed since lastUpdate, finished or not; no tolerance is applied here.
		/// </summary>
		public IList<StageDTO> GetStages(Boolean unFinishedOnly = false, DateTime? lastUpdate = null)
		{
			var stages = new List<StageDTO>();
			ReOpenClosedConnection();
			using (var command = Connection.CreateCommand())
			{
				String sql = @"SELECT Id, Name, [Order], State, Started, Finished, TimeStamp FROM [Stage]";
				if (lastUpdate != null)
				{
					sql += " WHERE TimeStamp > @p1";
					command.Parameters.AddWithValue("@p1", lastUpdate.Value);
				}
				else if (unFinishedOnly)
					sql += " WHERE Finished IS NULL";
				// Stages that never started are placed by their Finished time instead.
				sql += " ORDER BY CASE WHEN Started IS NULL THEN Finished ELSE Started END";
				command.CommandText = sql;
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var stage = new StageDTO();
						stage.Id = reader.GetGuid(0);
						stage.Name = reader.GetString(1);
						// A name wrapped as "_._Name_._" marks a special stage; for "_._Setup_._"
						// (11 chars), Substring(3, 11 - 6) yields "Setup" and IsSpecial is set.
						if (stage.Name.StartsWith("_._") && stage.Name.EndsWith("_._"))
						{
							stage.Name = stage.Name.Substring(3, stage.Name.Length - 6);
							stage.IsSpecial = true;
						}
						stage.Order = reader.GetInt32(2);
						stage.State = (BuildState)reader.GetInt32(3);
						if (!reader.IsDBNull(4)) stage.Started = reader.GetDateTime(4);
						if (!reader.IsDBNull(5)) stage.Finished = reader.GetDateTime(5);
						if (!reader.IsDBNull(6)) stage.TimeStamp = reader.GetDateTime(6);
						stages.Add(stage);
					}
				}
			}
			return stages;
		}

		/// <summary>
		/// Returns Guid.Empty when no stage has that name, and the first row read when several
		/// match; it does not call ReOpenClosedConnection, so Connection must already be open.
		/// </summary>
		public Guid GetNamedStageId(string stageName)
		{
			Guid stageId = Guid.Empty;
			using (var command = Connection.CreateCommand())
			{
				command.Parameters.AddWithValue("@p1", stageName);
				command.CommandText = @"SELECT Id FROM [Stage] Where Name = @p1";
				SqlCeDataReader reader = command.ExecuteReader();
				if (reader.Read())
				{
					stageId = reader.GetGuid(0);
				}
			}
			return stageId;
		}
		
		/// <summary>
		/// Returns null when no stage matches; TimeStamp is not selected here, so it keeps the
		/// DTO's default, unlike in GetStages.
		/// </summary>
		public StageDTO GetNamedStage(string stageName)
		{
			StageDTO stage = null;
			using (SqlCeCommand command = Connection.CreateCommand())
			{
				command.Parameters.AddWithValue("@p1", stageName);
				command.CommandText = @"SELECT Id, Name, [Order], State, Started, Finished FROM [Stage] Where Name = @p1";
				SqlCeDataReader reader = command.ExecuteReader();
				if (reader.Read())
				{
					stage = new StageDTO();
					stage.Id = reader.GetGuid(0);
					stage.Name = reader.GetString(1);
					if (stage.Name.StartsWith("_._") && stage.Name.EndsWith("_._"))
					{
						stage.Name = stage.Name.Substring(3, stage.Name.Length - 6);
						stage.IsSpecial = true;
					}
					stage.Order = reader.GetInt32(2);
					stage.State = (BuildState)reader.GetInt32(3);
					if (!reader.IsDBNull(4)) stage.Started = reader.GetDateTime(4);
					if (!reader.IsDBNull(5)) stage.Finished = reader.GetDateTime(5);
				}
			}
			return stage;
		}

		/// <summary>
		/// The LEFT JOIN yields one row per action and execution pair; with a null
		/// parentExecutionId an action with no execution still appears with an empty Executions
		/// list, but with a value such actions drop out because the join columns are NULL.
		/// </summary>
		public IList<ActionDTO> GetActions(Guid stageId, Guid? parentId, Guid? parentExecutionId, DateTime? lastUpdate = null)
		{
			ReOpenClosedConnection();
			using (var command = Connection.CreateCommand())
			{
				String sql = @"SELECT Action.Id, Action.Name, Action.NameEx, Action.Type, Execution.Id AS ExecutionId, Execution.Iteration, Execution.State, Execution.Result, Execution.Started, Execution.Finished, Action.HasChildren, Execution.HasMessages, Action.TimeStamp FROM [Action]
											LEFT JOIN [Execution] ON Action.Id = Execution.ActionId
											WHERE Action.StageId = @p1";
				command.Parameters.AddWithValue("@p1", stageId);
				if (parentId != null)
				{
					sql += " AND Action.ParentId = @p2";
					command.Parameters.AddWithValue("@p2", parentId.Value);
				}
				else
					sql += " AND Action.ParentId IS NULL";

				// For stored versions 0 to 3 no parent-execution condition is added, so executions
				// under every parent execution are returned together.
				if (_versionOnCreate > 3)
				{
					if (parentExecutionId != null)
					{
						sql += " AND Execution.ParentExecutionId = @p3";
						command.Parameters.AddWithValue("@p3", parentExecutionId.Value);
					}
					else
						sql += " AND Execution.ParentExecutionId IS NULL";
				}


				// Keeps an action if it or any joined execution changed after the cutoff; the
				// tolerance moves a cutoff of 12:00:30 back to 12:00:20, so rows stamped just
				// before it are returned again.
				if (lastUpdate != null)
				{
					sql += " AND (Action.TimeStamp > @p4 OR Execution.TimeStamp > @p4)";
					command.Parameters.AddWithValue("@p4", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));
				}

				// Rows are appended as read, so this ordering puts each action's Executions list
				// in start order.
				sql += " ORDER BY Execution.Started";
				command.CommandText = sql;
				
				using (var reader = command.ExecuteReader())
				{
					//. Use a dictionary so we can put all executions on the same action and track them
					// in date order. We could add a date ordered exections list to the ActionDTO, but that
					// would introduce non-equality and other issues.
					var actions = new Dictionary<Guid, ActionDTO>();

					while (reader.Read())
					{
						Guid actionId = reader.GetGuid(0);
						ActionDTO action;
						// Several rows can share an action Id; the action-level fields are
						// reassigned from each of them.
						if (!actions.ContainsKey(actionId))
							action = actions[actionId] = new ActionDTO(actionId, reader.GetString(1));
						else
							action = actions[actionId];

						if (!reader.IsDBNull(2)) action.NameEx = reader.GetString(2);
						action.TypeName = reader.GetString(3);
						// HasChildren and HasMessages are true whenever their column is non-null,
						// whatever value it holds.
						action.HasChildren = !reader.IsDBNull(10);

						if (!reader.IsDBNull(12)) action.TimeStamp = reader.GetDateTime(12);

						if (!reader.IsDBNull(4))
						{
							var exe = new ExecutionDTO();
							exe.Id = reader.GetGuid(4);
							exe.Iteration = reader.GetInt32(5);
							exe.State = (ActionState)reader.GetInt32(6);
							exe.Result = (SteppingActionResult)reader.GetInt32(7);
							if (!reader.IsDBNull(8)) exe.Started = reader.GetDateTime(8);
							if (!reader.IsDBNull(9)) exe.Finished = reader.GetDateTime(9);
							exe.HasMessages = !reader.IsDBNull(11);
							action.Executions.Add(exe);
						}
					}

					return actions.Values.ToList();
				}
			}
		}

		/// <summary>
		/// Follows the same version rule and ten-second tolerance as GetActions; a repeated
		/// execution Id updates the existing DTO with the later row's values.
		/// </summary>
		public IList<ExecutionDTO> GetExecutions(Guid actionId, Guid? parentExecutionId, DateTime? lastUpdate = null)
		{
			ReOpenClosedConnection();
			using (var command = Connection.CreateCommand())
			{
				String sql = @"SELECT Execution.Id, Execution.Iteration, Execution.State, Execution.Result, Execution.Started, 
									Execution.Finished, Execution.TimeStamp
								FROM [Execution]
								WHERE Execution.ActionId = @p1";
				command.Parameters.AddWithValue("@p1", actionId);
				if (_versionOnCreate > 3)
				{
					if (parentExecutionId != null)
					{
						sql += " AND Execution.ParentExecutionId = @p2";
						command.Parameters.AddWithValue("@p2", parentExecutionId.Value);
					}
					else
						sql += " AND Execution.ParentExecutionId IS NULL";
				}

				if (lastUpdate != null)
				{
					sql += " AND (Execution.TimeStamp > @p3)";
					command.Parameters.AddWithValue("@p3", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));
				}

				sql += " ORDER BY Execution.Started";
				command.CommandText = sql;

				using (var reader = command.ExecuteReader())
				{
					var executions = new Dictionary<Guid, ExecutionDTO>();
					while (reader.Read())
					{
						Guid executionId = reader.GetGuid(0);
						ExecutionDTO execution;
						if (!executions.ContainsKey(executionId))
							execution = executions[executionId] = new ExecutionDTO(executionId,reader.GetInt32(1));
						else
							execution = executions[executionId];

						execution.State = (ActionState)reader.GetInt32(2);
						execution.Result = (SteppingActionResult)reader.GetInt32(3);
						if (!reader.IsDBNull(4)) execution.Started = reader.GetDateTime(4);
						if (!reader.IsDBNull(5)) execution.Finished = reader.GetDateTime(5);
						if (!reader.IsDBNull(6)) execution.TimeStamp = reader.GetDateTime(6);
					}

					return executions.Values.ToList();
				}
			}
		}

		/// <summary>
		/// Paging counts rows from 1 in the order of Id and skips them in code; when at least one
		/// row lies beyond the page, AdditionalMessagesExist is set on the last message returned.
		/// </summary>
		public IList<Message> GetMessages(Guid executionId, Int32? parentId, Int32 startRow = 0, Int32 batchSize = Int32.MaxValue, DateTime? lastUpdate = null)
		{
			ReOpenClosedConnection();
			using (var command = Connection.CreateCommand())
			{
				var parentIdClause = parentId != null ? "ParentId = @p1" : "ParentId IS NULL";
				var updateClause = lastUpdate != null ? " AND TimeStamp > @p2" : String.Empty; 
				String sql = String.Format(@"SELECT [Id], [ParentId], [Type], [MessageType], [Value], [TimeStamp] FROM [Message] WHERE ExecutionId = @p0 AND {0}{1} ORDER BY [Id]",
					parentIdClause, updateClause);
				command.CommandText = sql;
				command.Parameters.AddWithValue("@p0", executionId);
				if (parentId != null) command.Parameters.AddWithValue("@p1", parentId.Value);
				if (lastUpdate != null) command.Parameters.AddWithValue("@p2", lastUpdate.Value.AddSeconds(_lastUpdateToleranceInSeconds));
				var maxRecord = batchSize;
				while (maxRecord <= startRow) maxRecord += batchSize; //. Find first match

				using (var reader = command.ExecuteReader())
				{
					var messages = new List<Message>();
					var record = 0;
					bool passedLast = false;
					while (reader.Read())
					{
						if (++record <= startRow) continue;
						// The first row past maxRecord only sets passedLast; the next one flags
						// the last kept message and stops reading early.
						if (maxRecord > -1 && record > maxRecord)
						{
							if (passedLast)
							{
								Message lastMessage = messages.LastOrDefault();
								if (lastMessage == null) break;
								lastMessage.AdditionalMessagesExist = true;
								break;
							}
							else
							{
								passedLast = true;
								continue;
							}
						}

						int id = reader.GetInt32(0);
						int? pId = reader.IsDBNull(1) ? (int?)null : reader.GetInt32(1);
						int type = reader.GetInt32(2);
						int messageType = reader.GetInt32(3);
						string value = reader.GetString(4);
						DateTime? timeStamp = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5);

						// Type 0 is a plain message, 1 opens a group and 2 closes one; rows of any
						// other type are dropped but still count toward startRow and maxRecord.
						if (type == 0)
							messages.Add(new Message(id, pId, (MessageStatusType)messageType, value, timeStamp));
						else if (type == 1)
							messages.Add(new MessageGroup(id, pId, MessageGroupType.Begin, (MessageStatusType)messageType, value, timeStamp));
						else if (type == 2)
							messages.Add(new MessageGroup(id, pId, MessageGroupType.End, (MessageStatusType)messageType, value, timeStamp));
					}
					// Handles exactly one row past maxRecord, where the loop ended before the
					// early-exit branch could flag the last message.
					if (passedLast)
					{
						Message lastMessage = messages.LastOrDefault();
						if (lastMessage != null) lastMessage.AdditionalMessagesExist = true;
					}
					return messages;
				}
			}
		}
		#endregion Methods

		#region Walking

		/// <summary>
		/// For each execution its top-level messages are visited before child actions, which are
		/// fetched with this action and execution as parents; OnActionComplete follows all
		/// executions of the action.
		/// </summary>
		private void WalkActions(StageDTO stage, ActionDTO parent, ExecutionDTO parentExecution, ILogVisitor visitor)
		{
			Guid? parentActionId = parent == null ? null : (Guid?)parent.Id;
			Guid? parentExecutionId = parentExecution == null ? null : (Guid?)parentExecution.Id;
			var actions = GetActions(stage.Id, parentActionId, parentExecutionId);
			foreach (var action in actions)
			{
				visitor.OnAction(stage, action);
				foreach (var execution in action.Executions)
				{
					visitor.OnExecution(stage, action, execution);
					WalkMessages(stage, action, execution, null, visitor);
					WalkActions(stage, action, execution, visitor);
				}

				visitor.OnActionComplete(stage, action);
				ThrowIfTimedOut();
			}
		}
		/// <summary>
		/// Fetches every message under the parent without paging; a Begin group recurses with the
		/// group's Id as ParentId, while End entries are visited without recursion.
		/// </summary>
		private void WalkMessages(StageDTO stage, ActionDTO action, ExecutionDTO execution, Message parent, ILogVisitor visitor)
		{
			Int32? parentMessageId = parent == null ? null : (Int32?)parent.Id;
			var messages = GetMessages(execution.Id, parentMessageId, 0, int.MaxValue);
			foreach (var message in messages)
			{
				visitor.OnMessage(stage, action, execution, message);
				if (message is MessageGroup && ((MessageGroup)message).GroupType == MessageGroupType.Begin)
				{
					WalkMessages(stage, action, execution, (MessageGroup)message, visitor);
				}
				ThrowIfTimedOut();
			}
		}
		/// <summary>
		/// Returns false if the deadline passed, after the visitor may have seen only part of the
		/// log; any TimeoutException, including one thrown by the visitor, ends the walk the same
		/// way.
		/// </summary>
		public Boolean Walk(ILogVisitor visitor, TimeSpan timeout)
		{
			try
			{
				_walkTimeout = timeout;
				// Kept in fields so ThrowIfTimedOut, called from the recursive helpers, can
				// compare against them.
				_walkStartTime = DateTime.Now;

				var stages = GetStages();
				foreach (var stage in stages)
				{
					visitor.OnStage(stage);
					WalkActions(stage, null, null, visitor);
					visitor.OnStageComplete(stage);
					// Checks happen between items, not during a query, so one slow query can run
					// past the timeout.
					ThrowIfTimedOut();
				}
				return true;
			}
			catch (TimeoutException)
			{
				return false;
			}
		}

		#endregion Walking

		/// <summary>
		/// Negative, so adding it to lastUpdate moves the cutoff ten seconds earlier.
		/// </summary>
		private const int _lastUpdateToleranceInSeconds = -10;

		private int _versionOnCreate;
		private DateTime _walkStartTime;
		/// <summary>
		/// MinValue leaves the deadline off until Walk sets a timeout.
		/// </summary>
		private TimeSpan _walkTimeout = TimeSpan.MinValue;

		/// <summary>
		/// With a 30 second timeout started at 12:00:00, the first check at or after 12:00:30
		/// throws.
		/// </summary>
		private void ThrowIfTimedOut()
		{
			if (_walkTimeout > TimeSpan.MinValue && DateTime.Now - _walkStartTime >= _walkTimeout)
				throw new TimeoutException();
		}
	}
}

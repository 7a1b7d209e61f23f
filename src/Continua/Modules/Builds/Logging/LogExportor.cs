/*
 * Writes a build log to a stream as plain text, one line per entry: a 14-character time column,
 * then one tab per nesting level, then the text. A visitor walks stages, actions, executions and
 * messages. Stages reset the nesting, while actions and message groups deepen it. The end of an
 * execution restores the depth saved at its start, so unbalanced message groups do not carry over
 * to the next execution.
 */
using System;
using System.IO;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Logging;
using Continua.Stepping.Common;


namespace Continua.Modules.Builds.Logging
{
	internal class LogExportor : ILogVisitor, IDisposable
	{
		#region Fields

		private int _indent;
		private int _indentAtExecutionStart;
		private bool _actionExecuted;
		private readonly StreamWriter _writer;

		#endregion

		#region Constructors

		public LogExportor(Stream stream)
		{
			_writer = new StreamWriter(stream);
			_writer.AutoFlush = true;
		}

		#endregion

		#region Private Methods

		private void Write(DateTime? time, string message)
		{
			// Entries without a time show " - " in the time column, and timed entries are shown in
			// local time.
			var strTime = time.HasValue ? (time.Value.ToLocalTime().ToLongTimeString()) : " - ";

			if (_indent < 0)
				_indent = 0;

			_writer.WriteLine("{0, -14}{1}{2}", strTime, new string('\t', _indent), message);
		}

		#endregion

		#region ILogVisitor Implementation

		public void OnStage(StageDTO stage)
		{
			_indent = 0;
			if (stage.Started.HasValue)
				Write(stage.Started.Value, "Stage: " + stage.Name);
		}


		public void OnStageComplete(StageDTO stage) { }

		public void OnAction(StageDTO stage, ActionDTO action)
		{
			_indent++;
			_actionExecuted = false;
		}

		public void OnActionComplete(StageDTO stage, ActionDTO action)
		{
			// An action whose execution never started still gets one line, with no time, so it is
			// not missing from the export.
			if (!_actionExecuted)
				Write(null, string.IsNullOrEmpty(action.NameEx) ? action.Name : action.NameEx);
			_indent--;
		}

		public void OnExecution(StageDTO stage, ActionDTO action, ExecutionDTO execution)
		{
			_indentAtExecutionStart = _indent;
			if (execution.Started.HasValue)
			{
				Write(execution.Started.Value, string.IsNullOrEmpty(action.NameEx)? action.Name:action.NameEx);
				_actionExecuted = true;
			}
		}

		public void OnExecutionComplete(StageDTO stage, ActionDTO action, ExecutionDTO execution)
		{
			_indent = _indentAtExecutionStart;
		}

		public void OnMessage(StageDTO stage, ActionDTO action, ExecutionDTO execution, Message message)
		{
			// A message without its own timestamp falls back on the execution's start time, which
			// must then have a value.
			var timestamp = message.TimeStamp != null ? message.TimeStamp.GetValueOrDefault() : execution.Started.Value;
			Write(timestamp, message.Text);

			// The group line is written before the depth changes. With depth 1, a Begin line is
			// written at 1 and what follows at 2, and an End line is written at 2 and then the
			// depth returns to 1.
			if (message is MessageGroup)
				_indent = ((MessageGroup)message).GroupType == MessageGroupType.Begin ? _indent + 1 : _indent - 1;
		}

		#region IDisposable Implementation

		public void Dispose()
		{
			if (_writer != null)
				_writer.Dispose();
		}

		#endregion

		#endregion
	}

}

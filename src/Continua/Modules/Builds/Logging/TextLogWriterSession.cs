/*
 * Appends a readable build log to a text file, one line per stage, action execution and message,
 * each with its local time and tab-indented to show nesting. The Begin and End calls for stages,
 * actions and executions share one running indent: each Begin saves it under an id and the
 * matching End restores it. BeginStage resets all tracked state. BeginAction must run for an
 * action before BeginExecution for it.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Info;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Continua.Modules.Builds.Logging
{
    public sealed class TextLogWriterSession : ILogWriterSession
    {
        private static readonly System.Text.RegularExpressions.Regex _breadcrumbRegEx = new System.Text.RegularExpressions.Regex("##🍞([^\uD83C]*)🍞##", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// The log file is opened here, so a failure to open it is thrown from the constructor.
        /// </summary>
        public TextLogWriterSession(string folder)
        {
            Folder = folder;
            TimeOutInSeconds = 300; //5 minutes 
            KeepSessionAvailableAfterTimeout = true;
            OpenWriter();
            _indentsAtActionStart = new Dictionary<Guid, int>();
            _indentsAtExecutionStart = new Dictionary<Guid, int>();
            _actionExecutions = new Dictionary<Guid, int>();
        }

        public bool KeepSessionAvailableAfterTimeout { get; }

        public FileStream FileStream { get; private set; }

        public string Folder { get; }

        public int TimeOutInSeconds { get; }

        /// <summary>
        /// The file is buildlog.txt in the __ci_build_log subfolder; OpenWriter writes only this
        /// path.
        /// </summary>
        public static string GetFilePath(string folder)
            => PathUtilities.Combine(folder, "__ci_build_log", "buildlog.txt");
        public static string GetLegacyFilePath(string folder)
            => PathUtilities.Combine(folder, "", "log.txt");

        private void OpenWriter()
        {
            var filePath = GetFilePath(Folder);
            // Append mode keeps earlier lines across a close and reopen, and FileShare.Read lets
            // others read the log while AutoFlush pushes out each line at once.
            FileStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            _writer = new StreamWriter(FileStream);
            _writer.AutoFlush = true;
        }

        /// <summary>
        /// Closing the StreamWriter also closes FileStream; the null field is what IsClosed and
        /// ReOpenClosedConnection test.
        /// </summary>
        public void CloseConnection()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }
        }

        public void ReOpenClosedConnection()
        {
            if (_writer == null)
                OpenWriter();
        }

        private void Write(DateTime? time, string message, string result = null)
        {
            // Entries without a time show " - " in the time column.
            var timeText = !time.HasValue ? " - " : time.Value.ToLocalTime().ToLongTimeString();
            //Ensure indent doesn't go below zero.
            if (_indent < 0)
                _indent = 0;

            ReOpenClosedConnection();
            var resultText = string.IsNullOrWhiteSpace(result) ? string.Empty : $"[{result}] ";
            // At indent 2 with result "OK", the line is the time padded to 10 characters, two
            // tabs, "[OK] " and then the message.
            _writer.WriteLine("{0, -10}{1}{2}{3}", timeText, new string('\t', _indent), resultText, message);
        }

        private StreamWriter _writer;
        private int _indent;
        private bool _actionExecuted;
        /// <summary>
        /// Keyed by both action ids and execution ids.
        /// </summary>
        private readonly Dictionary<Guid, int> _indentsAtExecutionStart;
        private readonly Dictionary<Guid, int> _indentsAtActionStart;
        private readonly Dictionary<Guid, int> _actionExecutions;

        public void BeginStage(Stage stage)
        {
            _indentsAtActionStart.Clear();
            _indentsAtExecutionStart.Clear();
            _actionExecutions.Clear();
            _indent = 0;
            if (stage.Started.HasValue)
            {
                ReOpenClosedConnection();
                Write(stage.Started.Value, "Stage: " + stage.Name);
                _indent++;
            }
        }

        public void EndStage(Stage stage, BuildState state)
        {}

        public void BeginAction(Guid stageId, LogAction parent, LogAction action)
        {
            _indentsAtExecutionStart[action.Id] = _indent;
            _actionExecutions[action.Id] = 0;
            // Lets EndAction tell whether any execution of this action wrote a line; if none did,
            // EndAction writes the bare name.
            _actionExecuted = false;
        }

        public void EndAction(LogAction action)
        {
            if (!_actionExecuted)
            {
                ReOpenClosedConnection();
                Write(null, string.IsNullOrEmpty(action.NameEx) ? action.Name : action.NameEx);
            }

            // Falls back to 0 if the action id was not recorded since the last BeginStage.
            _indent = _indentsAtExecutionStart.ContainsKey(action.Id) ? _indentsAtExecutionStart[action.Id] : 0;
        }

        public void BeginExecution(LogAction action, Execution execution, Execution parentExecution)
        {
            _indentsAtExecutionStart[execution.Id] = _indent;
            // Throws KeyNotFoundException unless BeginAction registered this action since the last
            // BeginStage.
            _actionExecutions[action.Id]++;
            // Executions without a start time write nothing and leave the indent unchanged.
            if (execution.Started.HasValue)
            {
                ReOpenClosedConnection();
                var message = string.IsNullOrEmpty(action.NameEx)
                    ? action.Name : action.NameEx;
                // The count was just incremented, so the second execution reads "Name - Iteration
                // #2", with IterationText added after a colon when set.
                if (_actionExecutions[action.Id] > 0)
                {
                    message += $" - Iteration #{_actionExecutions[action.Id]}";
                    if (execution.IterationText != null)
                        message += ": " + execution.IterationText;
                }

                Write(execution.Started.Value, message);
                _actionExecuted = true;
                _indent++;
            }
        }

        public void EndExecution(Execution execution)
        {
            ReOpenClosedConnection();
            // Restoring the saved indent also undoes any unbalanced group indents from messages.
            _indent = _indentsAtExecutionStart.ContainsKey(execution.Id) ? _indentsAtExecutionStart[execution.Id] : 0;
        }

        public void AppendMessages(Execution execution, List<Message> messages)
        {
            foreach (var message in messages)
            {
                // A group's lines are indented one step below its start line; its end line, if it
                // has text, sits back at the start line's indent.
                var group = message as MessageGroup;
                // A Begin group at indent 2 is written at 2 and raises the indent to 3. Its
                // messages go at 3, and its End drops back to 2 before being written. Write clamps
                // a negative indent to zero.
                if (group != null && group.GroupType != MessageGroupType.Begin)
                    _indent--;
                if (group == null || !string.IsNullOrEmpty(message.Text))
                    Write(message.TimeStamp, message.Text);
                if (group != null && group.GroupType == MessageGroupType.Begin)
                    _indent++;
            }
        }

        public void AppendMetrics(Guid stageId, List<Metric> metrics) { }

        #region ILogWriterSession

        /// <summary>
        /// True after CloseConnection or Dispose until the next write reopens the file.
        /// </summary>
        public bool IsClosed => _writer == null;

        #endregion

        #region IDisposable

        public void Dispose()
        {
            CloseConnection();
        }

        #endregion

        /// <summary>
        /// Metrics are not kept: updates are ignored and GetMetrics returns a new empty list each
        /// call.
        /// </summary>
        public void UpdateMetrics(List<(int, decimal)> metricIdValues) { }
        public IList<Metric> GetMetrics(Guid stageId) => new List<Metric>();
    }
}

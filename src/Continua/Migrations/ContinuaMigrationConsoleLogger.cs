using System;
using System.IO;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Logging;

namespace Continua.Migrations
{
    /// <summary>
    /// Hands the runner's messages to the status callback. With a file name the migrations are
    /// only previewed, and every SQL statement is appended to that file.
    /// </summary>
    public class ContinuaMigrationConsoleLogger : FluentMigratorLogger
    {
        private readonly string _fileName;
        private readonly Action<MessageType, string> _reportStatus;

        public ContinuaMigrationConsoleLogger(string fileName, Action<MessageType, string> reportStatus, FluentMigratorLoggerOptions options)
            : base(options)
        {
            _fileName = fileName;
            _reportStatus = reportStatus;
            // The base logger passes SQL on only when ShowSql is set.
            if (!string.IsNullOrEmpty(fileName))
                options.ShowSql = true;
        }

        protected override void WriteHeading(string message)
        {
            _reportStatus(MessageType.Information, message);
        }

        protected override void WriteSay(string message)
        {
            _reportStatus(MessageType.Information, message);
        }

        protected override void WriteEmphasize(string message)
        {
            _reportStatus(MessageType.Warning, message);
        }

        protected override void WriteError(string message)
        {
            _reportStatus(MessageType.Error, message);
        }

        protected override void WriteError(Exception exception)
        {
            _reportStatus(MessageType.Error, exception.Message);
        }

        protected override void WriteSql(string sql)
        {
            if (!string.IsNullOrEmpty(_fileName))
                File.AppendAllText(_fileName, (sql.TrimEnd().EndsWith(";") ? sql : sql + ";") + Environment.NewLine);
        }

        protected override void WriteEmptySql()
        {
        }

        protected override void WriteElapsedTime(TimeSpan timeSpan)
        {
        }
    }
}

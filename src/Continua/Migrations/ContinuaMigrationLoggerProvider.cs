/*
 * Implements a Microsoft.Extensions.Logging provider that routes FluentMigrator log output to
 * ContinuaMigrationConsoleLogger, passing along a file name, a status callback and the runner's
 * logger options.
 */
using System;
using Continua.Shared.Logging;
using FluentMigrator.Runner;
using Microsoft.Extensions.Logging;

namespace Continua.Migrations
{
    public class ContinuaMigrationLoggerProvider : ILoggerProvider
    {
        private readonly FluentMigratorLoggerOptions _options;
        private readonly Action<MessageType, string> _reportStatus;
        private readonly string _fileName;

        public ContinuaMigrationLoggerProvider(string fileName, Action<MessageType, string> reportStatus, FluentMigratorLoggerOptions options)
        {
            _fileName = fileName;
            _options = options;
            _reportStatus = reportStatus;
            // Console colors are reset once, when the provider is constructed.
            Console.ResetColor();
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            // The category name is ignored; each call returns a new logger built from the same
            // three stored values.
            return new ContinuaMigrationConsoleLogger(_fileName, _reportStatus, _options);
        }

        /// <summary>
        /// The provider owns nothing, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

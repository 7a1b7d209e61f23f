/*
 * Adapts an ILogger to ISimpleLogger: each of the four level methods passes its category, format
 * and arguments unchanged to the same-named method of the wrapped logger.
 */
using System;

using Continua.Shared.Logging;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// A serializable wrap around a <see cref="Continua.Shared.Logging.Log.Write"/> object.
    /// </summary>
    [Serializable]
    public class PluginLogger : ISimpleLogger
    {
        private readonly ILogger _log;

        /// <summary>
        /// A serializable wrap around a <see cref="Continua.Shared.Logging.Log.Write"/> object.
        /// </summary>
        public PluginLogger(ILogger log)
        {
            // The log is not checked here, so a null log fails only on the first logging call,
            // with NullReferenceException.
            _log = log;
        }

        public void Debug(string category, string format, params object[] args)
        {
            // The args array goes through as the params array itself, so it is not wrapped a
            // second time.
            _log.Debug(category, format, args);
        }

        public void Error(string category, string format, params object[] args)
        {
            _log.Error(category, format, args);
        }

        public void Information(string category, string format, params object[] args)
        {
            _log.Information(category, format, args);
        }

        public void Warning(string category, string format, params object[] args)
        {
            _log.Warning(category, format, args);
        }
    }
}

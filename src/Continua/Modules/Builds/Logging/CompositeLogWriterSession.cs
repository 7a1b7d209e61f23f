/*
 * Presents a list of log writer sessions as a single session. Each write is fanned out to every
 * child with Parallel.ForEach. Adding or removing a writer builds a new read-only list instead of
 * changing the existing one, so a loop already running keeps its snapshot. Child failures are
 * collected while every child still runs. Afterwards they are joined into one exception: a
 * LoggingException if every failure was a LoggingException, and a plain Exception otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Continua.Modules.Builds.Common;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
    public sealed class CompositeLogWriterSession : ILogWriterSession
    {
        public string Folder { get; }

        public IEnumerable<ILogWriterSession> LogWriters { get; private set; }

        public CompositeLogWriterSession(params ILogWriterSession[] logWriters)
        {
            // A null params array becomes an empty collection, so later calls do nothing instead
            // of failing.
            LogWriters = new ReadOnlyCollection<ILogWriterSession>(logWriters ?? new ILogWriterSession[] {});
        }

        /// <summary>
        /// Reports the largest child timeout, or 0 when there are no children. For example,
        /// children with 30 and 60 give 60. The lock is needed because the children are read in
        /// parallel.
        /// </summary>
        public int TimeOutInSeconds
        {
            get
            {
                int timeOutInSeconds = 0;
                var timeOutLock = new object();
                ForEachLogWriter(lw =>
                                 {
                                     var writerTimeOut = lw.TimeOutInSeconds;
                                     lock (timeOutLock)
                                     {
                                         if (writerTimeOut > timeOutInSeconds)
                                             timeOutInSeconds = writerTimeOut;
                                     }
                                 });
                return timeOutInSeconds;
            }
            set
            {
                /* setting the timeout once for all writers might be ok, but it's better to set them explicitly */
            }
        }

        public bool KeepSessionAvailableAfterTimeout
        {
            // True when at least one child keeps its session; false with no children.
            get { return LogWriters != null && LogWriters.Any(lw => lw.KeepSessionAvailableAfterTimeout); }
        }

        public void ReOpenClosedConnection()
        {
            ForEachLogWriter(lw =>
                             {
                                 lw.ReOpenClosedConnection();
                             });
        }

        public void CloseConnection()
        {
            ForEachLogWriter(lw =>
                             {
                                 lw.CloseConnection();
                             });
        }

        /// <summary>
        /// Copies the current writers into a new list. Adding the same writer twice keeps both
        /// entries.
        /// </summary>
        public void AppendLogWriter(ILogWriterSession logWriter)
        {
            var items = new List<ILogWriterSession>();
            items.AddRange(LogWriters);
            items.Add(logWriter);
            LogWriters = new ReadOnlyCollection<ILogWriterSession>(items);
        }

        /// <summary>
        /// The comparison is by reference, so every entry that is this exact instance is removed.
        /// </summary>
        public void RemoveLogger(ILogWriterSession logWriter)
        {
            var writers = new List<ILogWriterSession>();

            foreach (var logWrt in LogWriters)
            {
                if (logWrt != logWriter)
                    writers.Add(logWrt);
            }

            LogWriters = new ReadOnlyCollection<ILogWriterSession>(writers);
        }

        private void Clear()
        {
            LogWriters = new ReadOnlyCollection<ILogWriterSession>(new List<ILogWriterSession>());
        }

        /// <summary>
        /// Null children are skipped. Each failure message names the writer's type. The warning
        /// flag is only ever changed from true to false, so a single non-logging exception anywhere
        /// turns the combined error into a plain Exception.
        /// </summary>
        private void ForEachLogWriter(Action<ILogWriterSession> action)
        {
            if (LogWriters == null)
                return;
            var warning = true;
            var errorMessages = new ConcurrentList<string>();
            Parallel.ForEach(LogWriters, logWriter =>
                                         {
                                             if (logWriter == null)
                                                 return;
                                             try
                                             {
                                                 action(logWriter);
                                             }
                                             catch (LoggingException loggingException)
                                             {
                                                 errorMessages.Add($"Failed to write using log writer of type '{logWriter.GetType()}': {loggingException.Message}");
                                             }
                                             catch (Exception e)
                                             {
                                                 warning = false;
                                                 errorMessages.Add($"Failed to write using log writer of type '{logWriter.GetType()}': {e.ToDetailedString()}");
                                             }
                                         });

            if (errorMessages.Count > 0)
            {
                // The messages are joined with newlines, one per failed writer.
                var exception = string.Join("\n", errorMessages);
                if (warning)
                    throw new LoggingException(exception);
                throw new Exception(exception);
            }
        }

        public void AppendMessages(Execution execution, List<Message> messages)
        {
            // Every child receives the same messages list instance.
            ForEachLogWriter(lw => lw.AppendMessages(execution, messages));
        }

        public void BeginStage(Stage stage)
        {
            ForEachLogWriter(lw => lw.BeginStage(stage));
        }

        public void EndStage(Stage stage, BuildState state)
        {
            ForEachLogWriter(lw => lw.EndStage(stage, state));
        }

        public void BeginAction(Guid stageId, LogAction parent, LogAction action)
        {
            ForEachLogWriter(lw => lw.BeginAction(stageId, parent, action));
        }

        public void EndAction(LogAction action)
        {
            ForEachLogWriter(lw => lw.EndAction(action));
        }

        public void BeginExecution(LogAction action, Execution execution, Execution parentExecution)
        {
            ForEachLogWriter(lw => lw.BeginExecution(action, execution, parentExecution));
        }

        public void EndExecution(Execution execution)
        {
            ForEachLogWriter(lw => lw.EndExecution(execution));
        }

        public void AppendMetrics(Guid stageId, List<Metric> metrics)
        {
            ForEachLogWriter(lw => lw.AppendMetrics(stageId, metrics));
        }

        public void UpdateMetrics(List<(int, decimal)> metricIdValues)
        {
            ForEachLogWriter(lw => lw.UpdateMetrics(metricIdValues));
        }

        public void Dispose()
        {
            // If any child's Dispose throws, the combined exception is raised before Clear runs.
            // Otherwise the list is emptied, and later calls do nothing.
            ForEachLogWriter(lw => lw.Dispose());
            Clear();
        }

        /// <summary>
        /// True when there are no children or when every child reports closed; a single open child
        /// makes it false.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                if (LogWriters == null)
                    return true;
                bool closed = true;
                foreach (ILogWriterSession logWriter in LogWriters)
                {
                    if (!logWriter.IsClosed)
                        closed = false;
                }
                return closed;
            }
        }

        /// <summary>
        /// Gathers the metrics from all children into one list. The lock guards the shared list
        /// against parallel AddRange calls, and the order of the merged metrics across writers is
        /// not fixed.
        /// </summary>
        public IList<Metric> GetMetrics(Guid stageId)
        {
            var result = new List<Metric>();

            ForEachLogWriter(lw =>
                             {
                                 var metrics = lw.GetMetrics(stageId);
                                 lock (result)
                                     result.AddRange(metrics);
                             });

            return result;
        }
    }
}

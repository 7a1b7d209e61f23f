/*
 * Starts an external program with redirected output, reads its stdout and stderr on two threads,
 * and returns the collected text and the exit code. Each reader thread cuts its stream into lines
 * and passes each batch to RunIOHandlers, which filters the text, appends it to the collected
 * output and runs the regex-triggered handlers that can call back or write to the program's stdin.
 * The caller waits on the process handle, a shared cancellation token and an optional terminate
 * handle, all under an overall timeout. An optional no-output timer cancels the token when neither
 * reader has seen data for a while. On a timeout or terminate signal it first signals a global
 * shutdown event, then kills the process tree and joins or aborts the reader threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Microsoft.Win32.SafeHandles;
using Environment = System.Environment;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Thread = System.Threading.Thread;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Runs external programs and collects their output.
    /// </summary>
    public static class ProcessRunner
    {
        /// <summary>
        /// Used when the caller gives no timeout; RunProcess multiplies it by 1000, so the default
        /// wait is 3,600,000 ms.
        /// </summary>
        private const int DEFAULT_PROCESS_TIMEOUT_SECONDS = 3600;

        // Size of one process output chunk.
        const int PROCESS_BUFFER_SIZE = 0x2000;

        // The required minimum of lines that are collected.
        const int MINIMUM_OUTPUT_LINES = 100;

        // 10 seconds. Used for when a process is terminated and we want to wait on it to exit.
        const int PROCESS_KILL_TIMEOUT_MILLISECONDS = 0x2710;

        const int GLOBAL_SHUTDOWN_EVENT_TIMEOUT_MILLISECONDS = 0x4E20;

        /// <summary>
        /// Hard timeout of the I/O thread runner wait.
        /// </summary>
        internal static int OutputThreadMaxDrainMilliseconds { get; set; } = 10 * 60 * 1000; // 10 minutes

        /// <summary>
        /// The idle timeout of the I/O thread runner wait.
        /// </summary>
        private const int OUTPUT_THREAD_IDLE_TIMEOUT_MILLISECONDS = 5 * 1000; // five seconds

        /// <summary>
        /// Tracks active handler work and last I/O activity so the drain loop can
        /// distinguish "dispatch has stalled" from "handlers are slow."
        /// </summary>
        private sealed class OutputActivity
        {
            /// <summary>
            /// Holds raw Stopwatch ticks rather than milliseconds. It is set at construction, so
            /// idle time counts from when the object is created until the first read.
            /// </summary>
            private long _lastActivityTimestamp = Stopwatch.GetTimestamp();
            /// <summary>
            /// Number of handler batches running right now across both reader threads; above zero
            /// means "slow, not stalled".
            /// </summary>
            private int _busyCount;

            /// <summary>
            /// Both reader threads and the waiting thread use this value, and Interlocked keeps the
            /// 64-bit write atomic.
            /// </summary>
            public void Touch() => Interlocked.Exchange(ref _lastActivityTimestamp, Stopwatch.GetTimestamp());

            /// <summary>
            /// Increments before touching, so a waiter never sees "not busy" together with an old
            /// timestamp while work is starting.
            /// </summary>
            public void BeginWork()
            {
                Interlocked.Increment(ref _busyCount);
                Touch();
            }

            /// <summary>
            /// Touches before decrementing, so when the count drops to zero the idle clock has
            /// already restarted and the drain loop does not give up at once.
            /// </summary>
            public void EndWork()
            {
                Touch();
                Interlocked.Decrement(ref _busyCount);
            }

            public bool IsBusy => Volatile.Read(ref _busyCount) > 0;

            /// <summary>
            /// Converts the tick difference to milliseconds. For example, with a frequency of
            /// 10,000,000 and 30,000,000 elapsed ticks this gives 3000 ms.
            /// </summary>
            public long IdleMilliseconds =>
                (Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastActivityTimestamp)) * 1000L
                / Stopwatch.Frequency;
        }

        /// <summary>
        /// Wraps the real handler run in BeginWork/EndWork so the no-output timer and
        /// JoinOutputThreads ignore their limits while handlers are still executing. The finally
        /// block keeps the busy count balanced even if a handler throws.
        /// </summary>
        private static (bool KeepProcessing, bool addComma) RunIOHandlers(List<string> lineList,
                                                                           IEnumerable<ProcessRunnerIOHandler> ioHandlers,
                                                                           Process process,
                                                                           StreamWriter standardInput,
                                                                           object stdinLock,
                                                                           bool isErrorStream,
                                                                           TailLimitedStringBuilder allOutput,
                                                                           ILogger log,
                                                                           Func<string, bool> lineIncludeRule,
                                                                           OutputActivity activity)
        {
            activity.BeginWork();
            try
            {
                return RunIOHandlers(lineList, ioHandlers, process, standardInput, stdinLock, isErrorStream, allOutput, log, lineIncludeRule);
            }
            finally
            {
                activity.EndWork();
            }
        }

        /// <summary>
        /// Waits for both reader threads to finish but gives up early when the terminate handle is
        /// set, when the total drain time passes OutputThreadMaxDrainMilliseconds, or when no I/O
        /// or handler activity has happened for five seconds. Whatever threads are still alive
        /// afterwards are aborted by RunProcess's finally block.
        /// </summary>
        private static void JoinOutputThreads(Thread outThread,
                                              Thread errThread,
                                              OutputActivity activity,
                                              WaitHandle terminate)
        {
            // One stopwatch covers both threads, so stdout and stderr share a single drain budget.
            var drainStart = Stopwatch.StartNew();

            // Stdout is joined to completion, or until a limit is hit, before stderr is looked at.
            // A return on any limit skips the remaining thread too.
            foreach (var thread in new[] { outThread, errThread })
            {
                // Polls in 100 ms slices, reusing MINIMUM_OUTPUT_LINES as the interval, so the
                // limits below are checked about ten times a second.
                while (!thread.Join(MINIMUM_OUTPUT_LINES))
                {
                    if (terminate != null && terminate.WaitOne(0))
                        return;

                    // While a handler is running neither deadline applies, so a slow handler can
                    // extend the drain beyond both limits.
                    if (activity.IsBusy)
                        continue;

                    if (drainStart.ElapsedMilliseconds >= OutputThreadMaxDrainMilliseconds)
                        return;

                    // Reached only when the threads are not busy. For example, a reader blocked in
                    // Read for more than 5000 ms with no new data ends the wait here.
                    if (activity.IdleMilliseconds >= OUTPUT_THREAD_IDLE_TIMEOUT_MILLISECONDS)
                        return;
                }
            }
        }

        /// <summary>
        /// Body of each reader thread. It reads the stream in 8 KB character chunks and splits them
        /// into lines, keeping any unfinished line for the next chunk. It runs the handlers on each
        /// chunk's complete lines and returns the collected text once the stream ends, the token is
        /// cancelled or a handler asks to stop. A handler stop also cancels the shared token, which
        /// wakes RunProcess's wait.
        /// </summary>
        private static string HandleProcessOutput(object data,
                                                  IEnumerable<ProcessRunnerIOHandler> ioHandlers,
                                                  Process process,
                                                  StreamWriter standardInput,
                                                  object stdinLock,
                                                  ILogger log,
                                                  CancellationTokenSource cancellationTokenSource,
                                                  System.Timers.Timer cancellationTimer,
                                                  OutputActivity activity,
                                                  bool isErrorStream = false,
                                                  bool requireOutput = true,
                                                  Func<string, bool> lineIncludeRule = null)
        {
            // The thread start passes the stream as an object. Anything that is not a StreamReader
            // yields empty output without reading.
            var outputStream = data as StreamReader;
            if (outputStream == null)
                return string.Empty;

            // Leaving all of the standard output in memory could be a problem in large processes,
            // but streaming it out to a file would be IO intensive. Any process that results in a large amount 
            // of output from the process runner itself should be reevaluated for its use-case
            var allOutput = new TailLimitedStringBuilder(requireOutput ? -1 : MINIMUM_OUTPUT_LINES);

            // Becomes false only when an Input handler writes U+0003 (see WriteToStdIn). It stops
            // the read loops and later cancels the shared token.
            var keepProcessing = true;
            try
            {
                var leftoverChars = string.Empty;

                if (cancellationTimer != null)
                    cancellationTimer.Start();

                // The inner loop below runs until Read returns 0. This outer loop mainly re-enters
                // when the inner loop breaks on a handler stop or cancellation, and it then exits
                // on its own condition or on EndOfStream.
                while ((!outputStream.EndOfStream && keepProcessing))
                {
                    ResetTimer(cancellationTimer);

                    // To read the entire stream at once, simply do a ...outputStream.ReadToEnd()
                    // However we want to do some trimming on the resulting lines.
                    var charCountRead = 0;
                    // A fresh buffer and line list for each outer pass. Only the first
                    // charCountRead characters of the buffer are valid after each Read.
                    var chars = new char[PROCESS_BUFFER_SIZE];
                    var lineList = new List<string>();

                    while ((charCountRead = outputStream.Read(chars, 0, chars.Length)) != 0)
                    {
                        ResetTimer(cancellationTimer);
                        activity.Touch();

                        // Adds the new characters to any partial line left over from the previous
                        // chunk, so a line split across two reads is rebuilt whole.
                        leftoverChars += string.Join(string.Empty, chars.Take(charCountRead));

                        int nlIdx;

                        // For example, leftover "ab\r\ncd" gives the line "ab" (the '\r' is
                        // trimmed below), and "cd" stays in leftoverChars until a later chunk
                        // brings its newline.
                        while (!string.IsNullOrEmpty(leftoverChars) &&
                               (nlIdx = leftoverChars.IndexOf("\n", StringComparison.CurrentCulture)) != -1)
                        {
                            // The post-increment cuts the line at the old index, then moves past
                            // the '\n' so the next substring starts after it.
                            var stdioLine = leftoverChars.Substring(0, nlIdx++);
                            leftoverChars = leftoverChars.Substring(nlIdx);
                            stdioLine = stdioLine.TrimEnd('\r');

                            lineList.Add(stdioLine);
                        }

                        // Handlers run once per chunk on all complete lines from that chunk, not
                        // once per line, so a prompt split over two chunks is matched only when
                        // its line is complete.
                        if (lineList.Count > 0)
                        {
                            var (shouldKeepProcessing, addComma) = RunIOHandlers(lineList, ioHandlers, process, standardInput, stdinLock, isErrorStream, allOutput, log, lineIncludeRule, activity);
                            keepProcessing = shouldKeepProcessing;
                            // Adds a newline after each non-empty batch so the next batch starts
                            // on a new line instead of joining the last one.
                            if (!allOutput.IsEmpty && addComma)
                                allOutput.Append("\n");
                        }

                        lineList.Clear();

                        ResetTimer(cancellationTimer);

                        // Cancellation is checked only between chunks, so a Read that is blocked
                        // waiting for data is not interrupted by it.
                        if (cancellationTokenSource.IsCancellationRequested || !keepProcessing) break;
                    }
                }

                // Text after the last newline at end of stream still reaches the handlers as a
                // final one-line batch.
                if (!string.IsNullOrEmpty(leftoverChars))
                {
                    leftoverChars = leftoverChars.TrimEnd('\r');
                    var lineList = new List<string> { leftoverChars };
                    leftoverChars = string.Empty;

                    keepProcessing = RunIOHandlers(lineList, ioHandlers, process, standardInput, stdinLock, isErrorStream, allOutput, log, lineIncludeRule, activity).KeepProcessing;
                }

                // The timer is stopped only when it has a SynchronizingObject. RunProcess never
                // sets one, so there the timer keeps running until it is disposed.
                if (cancellationTimer?.SynchronizingObject != null)
                    cancellationTimer.Stop();
            }
            catch (ThreadAbortException)
            {
                LogWriteDebug(log, "Aborting stdio thread");
            }
            catch (Exception e)
            {
                // Any other failure ends reading but still falls through, so the stream is closed
                // and the output collected so far is returned.
                LogWriteDebug(log, "Exception in stdio thread: {0}", e.ToDetailedString());
            }

            try
            {
                // Allow synchronous access again to the property
                outputStream.Close();

                // Close and Dispose are wrapped together so that a failure while closing is logged
                // instead of ending the thread without a result.
                outputStream.Dispose();
            }
            catch (Exception exception)
            {
                LogWriteDebug(log, "Exception while closing streamreader: {0}", exception.ToDetailedString());
            }

            // Takes a snapshot of the collected text before clearing the builder.
            var output = allOutput.ToString();
            allOutput.Clear();

            // A stop requested by a handler cancels the shared token. That wakes RunProcess's
            // WaitAny at index 1 and also makes the other reader thread stop after its current
            // chunk.
            if (!keepProcessing)
            {
                cancellationTokenSource.Cancel();
            }

            return output;
        }


        /// <summary>
        /// Runs one batch of lines through the filter and the handlers. It returns whether reading
        /// should go on, and addComma, which is true when text was appended to allOutput (despite
        /// its name, the caller then adds a newline, not a comma). An Input handler ends the loop
        /// at once, so later handlers never see that batch.
        /// </summary>
        private static (bool KeepProcessing, bool addComma) RunIOHandlers(List<string> lineList,
                                                                          IEnumerable<ProcessRunnerIOHandler> ioHandlers,
                                                                          Process process,
                                                                          StreamWriter standardInput,
                                                                          object stdinLock,
                                                                          bool isErrorStream,
                                                                          TailLimitedStringBuilder allOutput,
                                                                          ILogger log,
                                                                          Func<string, bool> lineIncludeRule = null)
        {
            // lineIncludeRule filters only what is stored in allOutput; handler regexes and most
            // handler data still use the unfiltered lineList.
            var filteredLines = lineIncludeRule == null
                                    ? lineList
                                    : lineList.Where(l => lineIncludeRule(l)).ToList();

            string appended = null;
            var addComma = false;
            if (filteredLines.Count > 0)
            {
                // Lines ["a", "b"] are stored as "a\nb". If every line is filtered out, nothing is
                // appended and addComma stays false.
                appended = string.Join("\n", filteredLines);
                allOutput.Append(appended);
                addComma = true;
            }

            // With no handlers every batch continues reading, and only the filtered text is
            // collected.
            if (ioHandlers == null) return (true, addComma);

            foreach (var ioHandler in ioHandlers)
            {
                // If there is code specified that determines whether or not this regex should be run
                // against this data set, we should only continue if true, otherwise we should continue processing
                if (ioHandler.Regex != null)
                {
                    var isMatch = false;
                    // A handler fires if any single line in the batch matches; the regex is never
                    // applied to the joined text.
                    foreach (var l in lineList)
                    {
                        isMatch = ioHandler.Regex.IsMatch(l);
                        if (isMatch)
                            break;
                    }

                    if (!isMatch) continue;
                }

                if (ioHandler.Action != null)
                {
                    // Reuses the joined text when no filter is set. Otherwise the handler gets all
                    // original lines, including the ones the filter removed.
                    var data = lineIncludeRule == null && appended != null
                                   ? appended
                                   : string.Join("\n", lineList);
                    // The Action gets the process, the batch text and whether it came from stderr.
                    // Any non-empty result is stored as extra output on a new line.
                    var result = ioHandler.Action.Invoke(process, data, isErrorStream);
                    if (!string.IsNullOrEmpty(result))
                    {
                        allOutput.Append("\n" + result);
                        addComma = true;
                    }
                }
                else
                {
                    // A handler without an Action is treated as an Input handler. Its Input text
                    // is written to stdin, and U+0003 makes WriteToStdIn return false, which stops
                    // reading.
                    LogWriteDebug(log, "Process IO Handlers ({0}) Writing '{1}' to stdin", process.Id, ioHandler.Input);
                    var result = WriteToStdIn(standardInput, ioHandler.Input, stdinLock);
                    LogWriteDebug(log, "Process IO Handlers ({0}) Clearing process output", process.Id, allOutput.ToString());
                    // Everything collected on this stream so far is dropped, so text before an
                    // answered prompt does not appear in the returned output.
                    allOutput.Clear();
                    return (result, addComma);
                }
            }

            return (true, addComma);
        }

        /// <summary>
        /// Runs a specified program with the specified arguments.
        /// Allows the caller to specify a timeout as well as receive standard out and standard error output.
        /// Allows the caller to specify handlers (regex + action) to handle responding to input prompts from the underlying program.
        /// </summary>
        /// <param name="exePath">The path to the program to execute.</param>
        /// <param name="args">The arguments to pass to the program to execute.</param>
        /// <param name="ioHandlers">Class capable of handling standard in and out.</param>
        /// <param name="output">The output generated by the program's output and error streams, if any.</param>
        /// <param name="workingDirectory">The working directory to set the process to use.</param>
        /// <param name="timeoutInSeconds">The maximum number of seconds that is permitted to pass before we terminate the process. Made this a default parameter to reduce code-breakage.</param>
        /// <param name="encoding">The encoding the process' output is to be recorded in.</param>
        /// <returns>The exit code of the process after completing.</returns>
        public static int RunProcess(string exePath,
                                     ProcessArguments args,
                                     WaitHandle terminate,
                                     IEnumerable<ProcessRunnerIOHandler> ioHandlers,
                                     out string output,
                                     string workingDirectory = null,
                                     string textToWriteToStdIn = null,
                                     int timeoutInSeconds = DEFAULT_PROCESS_TIMEOUT_SECONDS,
                                     int noOutputTimeoutInSeconds = -1,
                                     Encoding encoding = null,
                                     Dictionary<string, string> specifiedEnvironmentVars = null,
                                     Dictionary<string, string> currentEnvironmentVars = null,
                                     bool loadUserProfile = false,
                                     bool waitForCompletion = true,
                                     bool requireOutput = true,
                                     ILogger log = null,
                                     Func<string, bool> lineIncludeRule = null,
                                     string globalShutdownEventKey = null)
        {
            // Combines the two streams of the main overload into one string. If stdout is "A" and
            // stderr is "B", output is "A", a newline, then "B"; if either is empty, only the
            // other is returned.
            output = string.Empty;
            var retValue = RunProcess(exePath, args, terminate, ioHandlers, log, out var standardOutput, out var standardErrorOutput, workingDirectory, textToWriteToStdIn,
                                      timeoutInSeconds, noOutputTimeoutInSeconds, encoding, specifiedEnvironmentVars, currentEnvironmentVars, loadUserProfile, waitForCompletion, requireOutput, lineIncludeRule, globalShutdownEventKey);
            output = string.IsNullOrEmpty(standardErrorOutput) ? standardOutput : string.IsNullOrEmpty(standardOutput) ? standardErrorOutput : standardOutput + Environment.NewLine + standardErrorOutput;
            return retValue;
        }

        private static void LogWriteError(ILogger log, string messageFormat, params object[] args)
        {
            // All logging helpers do nothing when no logger is given, so every log parameter here
            // may be null.
            if (log == null) return;
            log.Error("Process Runner", messageFormat, args);
        }

        private static void LogWriteDebug(ILogger log, string messageFormat, params object[] args)
        {
            if (log == null) return;
            log.Debug("Process Runner", messageFormat, args);
        }

        private static void LogWriteInformation(ILogger log, string category, string messageFormat, params object[] args)
        {
            if (log == null) return;
            log.Information(category, messageFormat, args);
        }

        /// <summary>
        /// Stop followed by Start restarts a System.Timers.Timer's countdown from its full
        /// interval; this is how output activity delays the no-output timeout. A null timer is
        /// allowed.
        /// </summary>
        public static void ResetTimer(System.Timers.Timer timer)
        {
            if (timer == null) return;
            timer.Stop();
            timer.Start();
        }


        /// <summary>
        /// Starts the program, wires up the readers and the timers, waits for exit, cancellation,
        /// terminate or timeout, and cleans up. It returns the exit code, or int.MinValue after an
        /// overall timeout or a no-output timeout. It returns -1 without waiting when
        /// waitForCompletion is false.
        /// </summary>
        public static int RunProcess(string exePath,
                                     ProcessArguments args,
                                     WaitHandle terminate,
                                     IEnumerable<ProcessRunnerIOHandler> ioHandlers,
                                     ILogger log,
                                     out string standardOutput,
                                     out string standardErrorOutput,
                                     string workingDirectory = null,
                                     string textToWriteToStdIn = null,
                                     int timeoutInSeconds = DEFAULT_PROCESS_TIMEOUT_SECONDS,
                                     int noOutputTimeoutInSeconds = -1,
                                     Encoding encoding = null,
                                     Dictionary<string, string> specifiedEnvironmentVars = null,
                                     Dictionary<string, string> currentEnvironmentVars = null,
                                     bool loadUserProfile = false,
                                     bool waitForCompletion = true,
                                     bool requireOutput = true,
                                     Func<string, bool> lineIncludeRule = null,
                                     string globalShutdownEventKey = null)
        {
            // The file check runs before any event, process or thread is created, so a bad path
            // leaves nothing behind.
            if (!File.Exists(exePath))
                throw new FileNotFoundException(null, exePath);

            LogWriteInformation(log, "ProcessRunner", "Executing program '{0}' with arguments '{1}'.", exePath, args.ToString());

            // Seconds become milliseconds. The default no-output value of -1 becomes -1000, which
            // the "> 0" check below treats as "no no-output timer".
            var actualTimeout = timeoutInSeconds * 1000;
            var actualNoOutputTimeout = noOutputTimeoutInSeconds * 1000;

            using var process = new Process();
            if (encoding != null)
            {
                process.StartInfo.StandardOutputEncoding = encoding;
                process.StartInfo.StandardErrorEncoding = encoding;
            }

            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = args.Value;
            process.StartInfo.ErrorDialog = false;
            process.StartInfo.LoadUserProfile = loadUserProfile;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            // With no working directory given, the program runs in the folder that holds the
            // executable.
            process.StartInfo.WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exePath);
            // The base variables are applied first and specifiedEnvironmentVars second, so on a
            // key present in both the specified value wins.
            currentEnvironmentVars ??= EnvironmentVariableUtilities.GetCachedUserOrMachineEnvironmentVariables();

            foreach (var keyValuePair in currentEnvironmentVars)
                process.StartInfo.EnvironmentVariables[keyValuePair.Key] = keyValuePair.Value;

            if (specifiedEnvironmentVars != null)
            {
                foreach (var keyValuePair in specifiedEnvironmentVars)
                    process.StartInfo.EnvironmentVariables[keyValuePair.Key] = keyValuePair.Value;
            }

            // Both reader threads may answer prompts, and the lock keeps their stdin writes from
            // interleaving.
            var stdinLock = new object();
            // StreamWriter.Null marks "stdin not redirected". Input handlers write to it
            // harmlessly, and the finally block closes stdin only when it was replaced.
            StreamWriter standardInput = StreamWriter.Null;

            var needsInputStream = IOHandlerNeedsInputStream(ioHandlers);

            // Stdin is redirected only when there is startup text or at least one Input handler;
            // otherwise the child gets no redirected input.
            if (textToWriteToStdIn != null || needsInputStream)
                process.StartInfo.RedirectStandardInput = true;

            string stdout = string.Empty, stderr = string.Empty;
            Thread stderrThread = null, stdoutThread = null;

            var runStartTime = DateTime.Now;

            standardOutput = string.Empty;
            standardErrorOutput = string.Empty;
            uint processId = 0;
            // Set only when the overall timeout expires and used to force int.MinValue. A
            // terminate signal kills the process but still reports the real ExitCode.
            var terminationSuccess = false;
            var noOutputTimerElapsed = false;
            var sw = Stopwatch.StartNew();
            var timingBuilder = new StringBuilder();
            
            // The named event is created before the process starts, so the program can open it
            // during startup. A failure is only logged and does not stop the run.
            if (!string.IsNullOrWhiteSpace(globalShutdownEventKey))
            {
                var (status, statusMessage) = ProcessStopper.CreateGlobalProcessShutdownEvent(globalShutdownEventKey);
                if (!string.IsNullOrWhiteSpace(statusMessage))
                {
                    if (status)
                        LogWriteDebug(log, statusMessage);
                    else
                        LogWriteError(log, statusMessage);
                }
            }

            if (process.Start())
            {
                timingBuilder.AppendLine($"Time taken to start process = {sw.ElapsedMilliseconds}ms");
                sw.Restart();
                // Fire-and-forget mode returns -1 with empty outputs. The using only disposes the
                // Process object; the started program keeps running.
                if (!waitForCompletion)
                {
                    return -1;
                }

                System.Timers.Timer processOutputCancelTimer = null;
                var processKilled = false;
                try
                {
                    processId = (uint)process.Id;
                    LogWriteDebug(log, $"Program '{exePath}' with process id '{processId}' started. Args are '{args}'. Timeout = {actualTimeout}ms. No output timeout = {actualNoOutputTimeout}ms ");

                    var processOutputCancelTokenSource = new CancellationTokenSource();
                    var outputActivity = new OutputActivity();
                    // Each chunk a reader sees resets this timer. It fires only after
                    // actualNoOutputTimeout ms without any reset.
                    if (actualNoOutputTimeout > 0)
                    {
                        processOutputCancelTimer = new System.Timers.Timer(actualNoOutputTimeout);
                        processOutputCancelTimer.Elapsed += (sender, eventArgs) =>
                        {
                            // A handler that is still running counts as activity, so a slow
                            // handler alone does not trigger the no-output cancel.
                            if (outputActivity.IsBusy)
                                return;

                            LogWriteDebug(log, "[ProcessRunner] Cancellation timer elapsed");
                            // Cancelling signals the token's WaitHandle, which ends WaitAny at
                            // index 1. Both readers also stop after their current chunk.
                            processOutputCancelTokenSource.Cancel();
                            noOutputTimerElapsed = true;
                        };

                        processOutputCancelTimer.Enabled = true;
                        processOutputCancelTimer.Start();
                    }

                    if (textToWriteToStdIn != null || needsInputStream)
                        standardInput = process.StandardInput;

                    // The thread receives the StreamReader as its start argument and writes its
                    // result into stdout through the closure; RunProcess reads it only after the
                    // join or abort.
                    stdoutThread = new Thread((data) =>
                    {
                        stdout = HandleProcessOutput(data, ioHandlers, process, standardInput, stdinLock, log, processOutputCancelTokenSource, processOutputCancelTimer, outputActivity, requireOutput: requireOutput, lineIncludeRule: lineIncludeRule);
                    }
                    );

                    stdoutThread.Start(process.StandardOutput);

                    // Stderr is always collected without a line limit and unfiltered, because
                    // requireOutput and lineIncludeRule are not passed here.
                    stderrThread = new Thread((data) =>
                    {
                        stderr = HandleProcessOutput(data, ioHandlers, process, standardInput, stdinLock, log, processOutputCancelTokenSource, processOutputCancelTimer, outputActivity, isErrorStream: true);
                    }
                    );

                    stderrThread.Start(process.StandardError);

                    // The real writer was assigned before the stdout and stderr threads started,
                    // so Input handlers on those threads always write to the program's stdin.
                    if (textToWriteToStdIn != null || needsInputStream)
                    {
                        standardInput = process.StandardInput;
                        // Startup text is written once, with a trailing newline.
                        if (textToWriteToStdIn != null)
                        {
                            //write text to stdin and close stream
                            standardInput.AutoFlush = true;
                            standardInput.WriteLine(textToWriteToStdIn);
                            // Stdin stays open when Input handlers may still need to answer
                            // prompts; the finally block closes it later.
                            if (!needsInputStream) standardInput.Close();
                        }
                    }

                    timingBuilder.AppendLine($"Time taken before waiting on handles = {sw.ElapsedMilliseconds}ms");
                    sw.Restart();
                    //wait on the handles for event set, timeout to occur or parameter terminateEvent
                    var cancellationTriggeredHandle = processOutputCancelTokenSource.Token.WaitHandle;
                    // Wraps the native process handle without owning it, so disposing the wrapper
                    // does not close the handle that Process still uses.
                    using (var processHandle = new SafeWaitHandle(process.Handle, ownsHandle: false))
                    using (var managedProcessHandle = new ManualResetEvent(false))
                    {
                        managedProcessHandle.SafeWaitHandle = processHandle;

                        // The array order decides the index meaning: 0 means the process exited, 1
                        // means cancellation (handler stop or no-output timer), and 2 means the
                        // terminate handle.
                        var waitHandles = terminate == null ? new[] { managedProcessHandle, cancellationTriggeredHandle } : new[] { managedProcessHandle, cancellationTriggeredHandle, terminate };
                        var eventIndex = WaitHandle.WaitAny(waitHandles, actualTimeout);
                        timingBuilder.AppendLine($"Time waiting on handles = {sw.ElapsedMilliseconds}ms");
                        sw.Restart();
                        var timeoutOccurred = (eventIndex == WaitHandle.WaitTimeout);
                        terminationSuccess = timeoutOccurred;
                        // Only a timeout or terminate leads to a kill here. A cancellation (index
                        // 1) falls through and is handled by the brief joins and the finally
                        // block.
                        if (timeoutOccurred || 
                            (eventIndex == 2 /* the terminate handle */))
                        {
                            var keepKilling = true;

                            // Asks the program to shut itself down first: up to 10 signals, each
                            // followed by a 2000 ms wait for exit, which is at most about 20
                            // seconds before a forced kill.
                            if (!string.IsNullOrWhiteSpace(globalShutdownEventKey))
                            {
                                var signallingAttempt = 0;
                                while (keepKilling && signallingAttempt < 10)
                                {
                                    signallingAttempt++;
                                    var (status, statusMessage) = ProcessStopper.SignalGlobalProcessShutdownEvent(globalShutdownEventKey);
                                    if (status)
                                    {
                                        if (!string.IsNullOrWhiteSpace(statusMessage))
                                            LogWriteDebug(log, statusMessage);
                                        eventIndex = WaitHandle.WaitAny(new[] { managedProcessHandle }, 2000);
                                        // A failed signal leaves keepKilling true, so the loop
                                        // retries until it has made 10 attempts.
                                        keepKilling = (eventIndex == WaitHandle.WaitTimeout);
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(statusMessage))
                                            LogWriteError(log, statusMessage);
                                    }
                                }

                                 
                                timingBuilder.AppendLine($"Time waiting on global shutdown event = {sw.ElapsedMilliseconds}ms");
                                sw.Restart();
                            }

                            if (keepKilling)
                            {
                                LogWriteDebug(log, "Terminating program '{0}' with process id '{1}'. Args are '{2}'. event index = {3}. wait timeout = {4}. timeout in ms = {5}", exePath, processId, args, eventIndex, WaitHandle.WaitTimeout, actualTimeout);
                                // Children are killed before the parent, using the id saved at
                                // start, so the process tree is cleaned up first.
                                KillAllProcessesSpawnedBy(processId);
                                if (!process.HasExited)
                                {
                                    try
                                    {
                                        process.Kill();
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        // This occurs if the process has exited directly between the HasExited call and now.
                                    }
                                    catch (System.ComponentModel.Win32Exception)
                                    {
                                        // Thrown if unable to terminate the process due to missing rights, or the process has exited.
                                    }

                                    timingBuilder.AppendLine($"Time taken killing process = {sw.ElapsedMilliseconds}ms");
                                    sw.Restart();
                                    var killStart = DateTime.Now;
                                    // Waits up to 10,000 ms for the killed process. A false result
                                    // is only recorded in the timings.
                                    var waitResult = process.WaitForExit(PROCESS_KILL_TIMEOUT_MILLISECONDS);
                                    timingBuilder.AppendLine($"Time waited for processes to die (result: {waitResult}) = {sw.ElapsedMilliseconds}ms");
                                    sw.Restart();
                                    LogWriteDebug(log, "Waited {0} milliseconds for program '{1}' with process id '{2}' to terminate. Args are '{3}'", (DateTime.Now - killStart).TotalMilliseconds, exePath, processId, args);
                                }

                                // Marks the kill for the short thread join, the later sleep and
                                // the "Terminated" log wording.
                                processKilled = true;
                            }
                        }

                        if (processOutputCancelTokenSource.IsCancellationRequested)
                        {
                            LogWriteDebug(log, "Cancellation token cancelled");
                        }
                    }

                    // After a kill or a no-output timeout, readers may be blocked on pipes held
                    // open by leftover processes, so they get only 10 ms before the finally block
                    // aborts them.
                    if (processKilled || noOutputTimerElapsed)
                    {
                        //the process has either been killed or is reporting no output,
                        //so only wait briefly on the threads in case there is a runaway thread or process still writing to the console.
                        stdoutThread.Join(10);
                        stderrThread.Join(10);
                    }
                    else
                    {
                        // On a normal exit or a handler stop, the readers get the full drain logic
                        // so late output is not lost.
                        JoinOutputThreads(stdoutThread, stderrThread, outputActivity, terminate);
                    }

                    timingBuilder.AppendLine($"Time taken to join standard output and error threads = {sw.ElapsedMilliseconds}ms");
                    sw.Restart();
                }
                finally
                {
                    // Runs on every path, including exceptions. A reader still alive at this point
                    // is aborted, and its result variable keeps whatever was last assigned to it.
                    if ((stdoutThread != null) && stdoutThread.IsAlive)
                    {
                        //the process either terminated before the threads got a chance to read or process has exited
                        //either way stop the threads running now.
                        LogWriteDebug(log, "Aborting any standard out thread for program '{0}' with process id '{1}'. Args are '{2}'", exePath, processId, args);
                        stdoutThread.Abort();
                    }

                    if ((stderrThread != null) && stderrThread.IsAlive)
                    {
                        LogWriteDebug(log, "Aborting any standard error thread for program '{0}' with process id '{1}'. Args are '{2}'", exePath, processId, args);
                        stderrThread.Abort();
                    }

                    // Closed only if it was replaced by the real stdin writer.
                    if (standardInput != StreamWriter.Null)
                        standardInput.Close();

                    timingBuilder.AppendLine($"Time taken to abort threads = {sw.ElapsedMilliseconds}ms");
                    sw.Restart();
                    //now ensure that the process has exited before we call the exit code and return
                    if (!process.HasExited)
                    {
                        timingBuilder.AppendLine($"Time taken checking is process has exited = {sw.ElapsedMilliseconds}ms");
                        sw.Restart();
                        LogWriteDebug(log, "Exiting any running process for program '{0}' with process id '{1}'. Args are '{2}'", exePath, processId, args);
                        // Also reached when cancellation was requested without a kill: a program
                        // still running is force-killed here with its children.
                        KillAllProcessesSpawnedBy(processId);
                        try
                        {
                            process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // This occurs if the process has exited directly between the HasExited call and now.
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            // Thrown if unable to terminate the process due to missing rights, or the process has exited.
                        }

                        timingBuilder.AppendLine($"Time taken killing process = {sw.ElapsedMilliseconds}ms");
                        sw.Restart();
                        var killStart = DateTime.Now;
                        // Reuses the 5000 ms idle constant as the wait for the killed process to
                        // exit.
                        var waitResult = process.WaitForExit(OUTPUT_THREAD_IDLE_TIMEOUT_MILLISECONDS);
                        LogWriteDebug(log, "Waited {0} milliseconds for program '{1}' with process id '{2}' to exit. Args are '{3}'", (DateTime.Now - killStart).TotalMilliseconds, exePath, processId, args);
                        processKilled = true;
                        timingBuilder.AppendLine($"Time waited for processes to die (result: {waitResult}) = {sw.ElapsedMilliseconds}ms");
                        sw.Restart();
                    }

                    // Disposing stops further Elapsed callbacks from cancelling a token that is no
                    // longer used.
                    processOutputCancelTimer?.Dispose();
                    processOutputCancelTimer = null;

                    if (processKilled)
                    {
                        // A fixed one-second pause, taken only after a kill.
                        System.Threading.Thread.Sleep(1000); //this seems to help ensure any processes that have been killed really are terminated
                    }
                    
                    timingBuilder.AppendLine($"Time taken sleeping on termination = {sw.ElapsedMilliseconds}ms");
                    sw.Restart();
                    var timings = timingBuilder.ToString();
                    LogWriteDebug(log, "{0} process '{1}' with process id '{2}'. Args are '{3}'\nTimings: {4}", processKilled ? "Terminated" : "Exited", exePath, processId, args, timings);
                }
            }

            // Read after the threads have been joined or aborted; an aborted reader may leave
            // these empty.
            standardErrorOutput = stderr;
            standardOutput = stdout;

            // For example, an overall timeout gives int.MinValue even if the process later exits
            // with 0, and a normal exit with code 3 gives 3.
            var exitCode = (terminationSuccess | noOutputTimerElapsed) ? int.MinValue : process.ExitCode;

            // On any non-zero code, stderr may be replaced with an explanation. A no-output
            // timeout always overwrites stderr, while the "exited without output" text is used
            // only when both streams are empty.
            if (exitCode != 0)
            {
                var runDuration = (DateTime.Now - runStartTime).ToHumanizedSummary();
                if (noOutputTimerElapsed)
                {
                    var timeoutStr = TimeSpan.FromMilliseconds(actualNoOutputTimeout).ToHumanizedSummary();
                    // For example, with a 30-second no-output limit the message states that no
                    // response came for that period and gives the total running time.
                    standardErrorOutput = $"The process timed out as there was no response for {timeoutStr}. Process was running for {runDuration} in total.";
                }
                else if (string.IsNullOrEmpty(standardErrorOutput) && string.IsNullOrEmpty(standardOutput))
                {
                    var timeoutStr = TimeSpan.FromMilliseconds(actualTimeout).ToHumanizedSummary();

                    standardErrorOutput = $"The process exited without output. The exit code was {exitCode}. This may be because it";
                    // With the default no-output value of -1000 this check is false, so the
                    // message says "forcibly terminated" rather than naming the timeout.
                    if (actualNoOutputTimeout >= actualTimeout)
                    {
                        standardErrorOutput += $" timed out or was forcibly terminated after {runDuration}. The timeout was {timeoutStr}";
                    }
                    else
                    {
                        standardErrorOutput += $" was forcibly terminated after {runDuration}.";
                    }
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Only handlers with a non-empty Input need stdin; Action handlers and handlers with empty
        /// Input do not.
        /// </summary>
        private static bool IOHandlerNeedsInputStream(IEnumerable<ProcessRunnerIOHandler> ioHandlers)
        {
            if (ioHandlers != null)
            {
                foreach (var ioHandler in ioHandlers)
                {
                    if (!string.IsNullOrEmpty(ioHandler.Input)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes under the shared lock, with AutoFlush set on every call so the answer reaches the
        /// program at once instead of sitting in the buffer.
        /// </summary>
        private static bool WriteToStdIn(StreamWriter standardInput, string input, object stdinLock)
        {
            lock (stdinLock)
            {
                standardInput.AutoFlush = true;
                standardInput.WriteLine(input);
            }

            // The single character U+0003 is the one input that returns false, which tells the
            // reader to stop processing output.
            if (input == "\u0003") return false;

            return true;
        }

        /// <summary>
        /// Uses WMI to find direct children of the given id, kills each child's own children first
        /// (depth-first), and then kills the child and waits up to 10 s for it. The current process
        /// is skipped, and errors for processes that are already gone are ignored.
        /// </summary>
        private static void KillAllProcessesSpawnedBy(uint parentProcessId)
        {
            using (var searcher =
                new ManagementObjectSearcher("SELECT * " +
                                             "FROM Win32_Process " +
                                             $"WHERE ParentProcessId={parentProcessId}"))
            using (var collection = searcher.Get())
            {
                // An empty result ends the recursion at a process that has no children.
                if (collection.Count <= 0) return;

                foreach (var managementObject in collection)
                {
                    // WMI returns the id as a boxed uint; any other type gives null, and that
                    // entry is skipped.
                    var processId = managementObject["ProcessId"] as uint?;
                    if (processId != null && processId != Process.GetCurrentProcess().Id)
                    {
                        KillAllProcessesSpawnedBy(processId.Value);
                        try
                        {
                            var proc = Process.GetProcessById((int)processId);
                            proc.Kill();
                            proc.WaitForExit(PROCESS_KILL_TIMEOUT_MILLISECONDS);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Describes one output trigger: a regex plus either an Action callback, or Input text to write
    /// to stdin. RunIOHandlers treats any handler without an Action as an Input handler.
    /// </summary>
    public class ProcessRunnerIOHandler
    {
        private readonly string _input;
        /// <summary>
        /// The third Action parameter tells whether the text came from stderr, and the returned
        /// string, if not empty, is added to the collected output.
        /// </summary>
        private readonly Func<Process, string, bool, string> _action; //param 1 is a Process object, param2 is the output string

        /// <summary>
        /// A null Regex makes the handler run for every batch of lines.
        /// </summary>
        public Regex Regex { get; set; }

        public string Input => _input;

        public Func<Process, string, bool, string> Action => _action;

        /// <summary>
        /// Builds a callback handler. Input stays null, so this handler does not cause stdin to be
        /// redirected.
        /// </summary>
        public ProcessRunnerIOHandler(Regex regex, Func<Process, string, bool, string> action)
        {
            Regex = regex;
            _action = action;
            _input = null;
        }

        /// <summary>
        /// Builds a stdin-answer handler. A null or empty input still counts as an Input handler
        /// when triggered, but does not cause stdin redirection.
        /// </summary>
        public ProcessRunnerIOHandler(Regex regex, string input)
        {
            Regex = regex;
            _action = null;
            _input = input;
        }
    }
}

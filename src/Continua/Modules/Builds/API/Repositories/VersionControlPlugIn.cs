using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Base of the repository plug-ins that drive a version control tool: the tool is found through
    /// the server property collector named by PropertyNamespace and run with its output checked.
    /// </summary>
    [Serializable]
    public abstract class VersionControlPlugIn : RepositoryPlugIn
    {
        /// <summary>
        /// The file name of the tool, such as "hg.exe".
        /// </summary>
        public abstract string ExecutableFileName { get; }

        /// <summary>
        /// Matches the namespaces of the property collectors that find the tool.
        /// </summary>
        public abstract string PropertyCollectorPattern { get; }

        [PlugInProperty("Executable", "Executable Property Collector", Description = "The server property collector that finds the folder of the executable.", Group = "Options", Order = 990,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(RepositoryCollectorPropertyValueOptionsGetterType))]
        public virtual string PropertyNamespace { get; set; }

        /// <summary>
        /// The agent properties the tool needs: the path found by the selected collector.
        /// </summary>
        public virtual IEnumerable<string> GetRequirements()
        {
            return string.IsNullOrEmpty(PropertyNamespace) ? new string[0] : new[] { PropertyNamespace + ".Path" };
        }

        /// <summary>
        /// Handlers answering the tool's prompts; none by default.
        /// </summary>
        public virtual ProcessRunnerIOHandler[] GetIOHandlers(IRepositoryExecutionContext context)
        {
            return new ProcessRunnerIOHandler[0];
        }

        /// <summary>
        /// Hides secrets in tool output before it is logged or reported.
        /// </summary>
        protected virtual string EscapeOutputForLog(string output)
        {
            return output;
        }

        /// <summary>
        /// The folder of the tool: the "Path" property that the selected collector found on the
        /// server; null when there is none.
        /// </summary>
        protected string GetExePathFromProperty(IRepositoryExecutionContext context)
        {
            if (string.IsNullOrEmpty(PropertyNamespace) || context.ServerProperties == null)
                return null;
            var key = PropertyNamespace + ".Path";
            return context.ServerProperties
                .Where(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// True when the check is being stopped; with onlyWhenResetting, only when the repository is
        /// being reset.
        /// </summary>
        public static bool CheckForCancellation(IRepositoryExecutionContext context, bool onlyWhenResetting = false)
        {
            var source = onlyWhenResetting ? context?.ResetCancelTokenSource : context?.CancelTokenSource;
            return source != null && source.IsCancellationRequested;
        }

        /// <summary>
        /// Runs the tool and returns its output. A timeout of -1 means the repository timeout.
        /// handleExitCode may map the exit code; any code but 0 then throws a ProcessException.
        /// </summary>
        protected virtual string RunProcess(IRepositoryExecutionContext context, ProcessArguments arguments, string workingdirectory = null, string textToWriteToStdIn = null, int timeout_sec = -1, int no_output_timeout_sec = -1, Encoding encoding = null, Func<int, string, int> handleExitCode = null, Dictionary<string, string> environmentVars = null, bool allowTermination = true, string executablePath = null)
        {
            var exePath = executablePath;
            if (string.IsNullOrEmpty(exePath))
            {
                var exeFolder = GetExePathFromProperty(context);
                if (string.IsNullOrEmpty(exeFolder))
                    throw new ToolNotFoundException(string.Format("The property '{0}' does not have a value. '{1}' might not be installed.", PropertyNamespace, ExecutableFileName));
                exePath = PathUtilities.Combine(exeFolder, ExecutableFileName);
            }
            if (!File.Exists(exePath))
                throw new ToolNotFoundException(string.Format("The executable '{0}' cannot be found on the server.", exePath));

            if (timeout_sec == -1)
                timeout_sec = context.RepositoryTimeout;

            var terminate = allowTermination && context.CancelTokenSource != null ? context.CancelTokenSource.Token.WaitHandle : null;
            var exitCode = ProcessRunner.RunProcess(exePath, arguments, terminate, GetIOHandlers(context), out string output,
                workingdirectory, textToWriteToStdIn, timeout_sec, no_output_timeout_sec, encoding, environmentVars);

            if (handleExitCode != null)
                exitCode = handleExitCode(exitCode, output);

            Log.Write.Debug(GetRepoTypeName(), "Running {0} with arguments '{1}' returned {2}. Output: '{3}'", ExecutableFileName, arguments, exitCode, EscapeOutputForLog(output).Snip(2000));
            if (exitCode != 0)
            {
                var loggedOutput = EscapeOutputForLog(output);
                throw new ProcessException(string.Format("Running {0} with arguments \"{1}\" failed with return code {2} and error output: \"{3}\"", ExecutableFileName, arguments, exitCode, loggedOutput.Snip(2000)), exitCode, loggedOutput);
            }
            return output;
        }

        /// <summary>
        /// Runs the tool like RunProcess but gives false and the failure's output instead of
        /// throwing when it fails.
        /// </summary>
        protected bool TryRunProcess(IRepositoryExecutionContext context, ProcessArguments arguments, out string output, int timeout_sec = -1, int no_output_timeout_sec = -1, string workingdirectory = null, string textToWriteToStdIn = null, Encoding encoding = null, Dictionary<string, string> environmentVars = null, bool allowTermination = true, string executablePath = null)
        {
            try
            {
                output = RunProcess(context, arguments, workingdirectory, textToWriteToStdIn, timeout_sec, no_output_timeout_sec, encoding, null, environmentVars, allowTermination, executablePath);
                return true;
            }
            catch (ProcessException e)
            {
                output = string.IsNullOrEmpty(e.Output) ? e.Message : e.Output;
                return false;
            }
        }
    }
}

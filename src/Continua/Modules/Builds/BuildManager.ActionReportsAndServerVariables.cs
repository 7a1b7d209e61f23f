using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Common.Expressions;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Querying;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        #region Build History
        
        /// <summary>
        /// The missing ids are worked out by BuildData from the list given here.
        /// </summary>
        public IList<int> GetMissingBuildIdsInList(List<int> buildIds)
        {
            var buildData = new BuildData(_databaseFactory, _log);
            var missingIds = buildData.GetMissingBuildIdsInList(buildIds);
            return missingIds;
        }
        
        #endregion
        
        #region ActionReports

        public IList<ActionReportInfo> GetActionReportsFromBuildWorkspace(string buildWorkspace)
        {
            var actionReports = new List<ActionReportInfo>();
            var actionReportDirPath = PathUtilities.Combine(buildWorkspace, ".ci_action_reports");

            // A build with no reports folder yields an empty list rather than an error.
            if (!Directory.Exists(actionReportDirPath))
            {
                return actionReports;
            }

            // Up to three passes over the reports folder, 1 ms apart, since the workspace may
            // still be written by a running build. Only after the third failure is a
            // ResourceNotFoundException thrown.
            var retries = 3;
            while (retries > 0)
            {
                try
                {
                    // The outer retry restarts the whole scan with actionReports not cleared, so a
                    // failure after some reports were added can add them again on the next
                    // attempt. Directories are taken oldest first by creation time, so reports
                    // come back in the order their actions created them.
                    foreach (var actionDir in new DirectoryInfo(actionReportDirPath).EnumerateDirectories().OrderBy(d => d.CreationTime))
                    {
                        var actionDirPath = actionDir.FullName;

                        var manifestFilePath = PathUtilities.Combine(actionDirPath, ".manifest.json");
                        if (!File.Exists(manifestFilePath))
                        {
                            continue;
                        }

                        // Each manifest gets its own three reads, 1 ms apart, separate from the
                        // outer scan retries. A manifest that still cannot be read fails the whole
                        // call.
                        var readRetries = 3;
                        List<ActionReportInfo> reportInfoFromFiles = new List<ActionReportInfo>();
                        while (readRetries > 0)
                        {
                            try
                            {
                                reportInfoFromFiles = manifestFilePath.FromFile<List<ActionReportInfo>>();
                                // Setting the counter to zero ends the loop after a good read. A
                                // successful read that gives null still lands here and is skipped
                                // below.
                                readRetries = 0;
                            }
                            catch (Exception e)
                            {
                                if (--readRetries > 0)
                                {
                                    Thread.Sleep(1);
                                    continue;
                                }
                                throw new ResourceNotFoundException(
                                    $"An error occurred while reading the action reports manifest file '{manifestFilePath}': {e.Message}");
                            }
                        }

                        if (reportInfoFromFiles == null || reportInfoFromFiles.Count < 1)
                        {
                            continue;
                        }

                        foreach (var reportInfo in reportInfoFromFiles)
                        {
                            // A report is returned only if its main file exists under a sub-folder
                            // named from the report id, so manifest entries whose file is gone are
                            // dropped without notice.
                            var mainFilePath = PathUtilities.Combine(actionDirPath, reportInfo.Id.ToQuarterString(), reportInfo.MainFilename);
                            if (File.Exists(mainFilePath))
                            {
                                actionReports.Add(reportInfo);
                            }
                        }
                    }

                    retries = 0;
                }
                catch (ResourceNotFoundException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    if (--retries > 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    throw new ResourceNotFoundException($"An error occurred while searching the action reports folder '{actionReportDirPath}' for manifest files: {e.Message}");
                }
            }
            return actionReports;
        }

        #endregion

        #region Server Variables

        /// <summary>
        /// Updates the server variable.
        /// </summary>
        /// <param name="build">The build.</param>
        /// <param name="variableName">Name of the variable.</param>
        /// <param name="value">The value.</param>
        /// <param name="appendOrIncrement">if set to <c>true</c> [append or increment], else replace.</param>
        /// <param name="regExPattern">The regular expression.</param>
        /// <param name="regExIgnoreCase">if set to <c>true</c> [regular expression ignore case].</param>
        /// <param name="regExFirstMatchOnly">if set to <c>true</c> [regular expression first match only].</param>
        /// <param name="maskedValue">The masked value.</param>
        /// <param name="skipIfNotDefined">if set to <c>true</c> [skip if not defined].</param>
        /// <returns></returns>
        public ServerActionResult UpdateServerVariable(Build build, string variableName, string value,
            bool appendOrIncrement,
            string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
            string maskedValue = null, bool skipIfNotDefined = false)
        {
            ServerActionResult result = new ServerActionResult();

            // Set the variable while allowing us to get back a masked value
            var variableSetter = new VariableSetter(build.Variables.Parent);
            // The variable is set in the namespace that defines it, resolved from the build's parent namespace. Messages
            // and any masked result are copied out whether or not the set succeeded.
            bool variableUpdated = variableSetter.SetVariable(variableName,
                value,
                out MaskedString maskedResult,
                maskedValue,
                appendOrIncrement,
                regExPattern,
                regExIgnoreCase,
                regExFirstMatchOnly,
                skipIfNotDefined,
                VariableSetter.VariableNamespaceToSet.Resolved,
                false,
                false);

            // If we got back a masked value, set that as our return value
            if (maskedResult != null)
                result.MaskedReturnValue = maskedResult;

            // Transfer over any messages set trying to set the variable
            result.Messages.AddRange(variableSetter.Messages);

            // If we didn't update the variable, return early
            if (!variableUpdated)
                return result;

            // Changes are saved only when the setter reports an update, so a skipped or failed set
            // leaves the database alone and Success false.
            _session.Database.SaveChanges();

            result.Success = true;

            return result;
        }

        /// <summary>
        /// Gets the server variable value.
        /// </summary>
        /// <param name="build">The build.</param>
        /// <param name="variableName">Name of the variable.</param>
        /// <param name="expandExpressions">if set to <c>true</c> [expand expressions].</param>
        /// <param name="skipIfNotDefined">if set to <c>true</c> [skip if not defined].</param>
        /// <returns></returns>
        public ServerActionResult GetServerVariableValue(Build build, string variableName, bool expandExpressions, bool skipIfNotDefined = false)
        {
            ServerActionResult result = new ServerActionResult();

            var configurationVariableNamespace = build?.Variables?.Parent;
            if (configurationVariableNamespace is null)
            {
                var errorMessage = $"Could not resolve variable '{variableName}' as the configuration variable namespace could not be loaded.";
                // With skipIfNotDefined set, a missing namespace or variable becomes an error
                // message in an unsuccessful result instead of an exception.
                if (!skipIfNotDefined)
                {
                    throw new VariableNotFoundException(errorMessage);
                }

                result.Messages.Add(new Message(MessageStatusType.Error, errorMessage));
                return result;
            }

            if (!configurationVariableNamespace.TryResolve(variableName, out var resolvedVariable))
            {
                var errorMessage = $"Could not resolve variable '{variableName}' as it does not exist.";
                if (!skipIfNotDefined)
                {
                    throw new VariableNotFoundException(variableName, errorMessage);
                }

                result.Messages.Add(new Message(MessageStatusType.Error, errorMessage));
                return result;
            }

            string unmaskedValue = resolvedVariable.Value;
            // A value is masked if the variable asks for it or if it is SecureText. Value always
            // keeps the raw text, and only MaskedValue is shown in the message below.
            string maskedValue = resolvedVariable.MaskValue || resolvedVariable.ElementType == ElementType.Password
                ? "**********"
                : resolvedVariable.Value;
            var returnValue = new MaskedString(unmaskedValue, maskedValue);

            if (expandExpressions)
            {
                try
                {
                    // An expansion failure is recorded as an error message but the call still
                    // succeeds, returning the unexpanded value with its mask from above.
                    returnValue = this.ExpandVariableValue(configurationVariableNamespace, unmaskedValue);
                }
                catch (Exception e)
                {
                    var errorMessage = $"Could not expand '{unmaskedValue}'. {e.Message}";
                    result.Messages.Add(new Message(MessageStatusType.Error, errorMessage));
                }
            }

            result.MaskedReturnValue = returnValue;

            // A variable with no namespace name is shown in the message as a server variable.
            var variableNamespaceName = resolvedVariable?.Namespace?.Name ?? "server";

            result.Messages.Add(new Message(MessageStatusType.Debug,
                $"Loaded the value {returnValue.MaskedValue} from {variableNamespaceName} variable {variableName}"));
            result.Success = true;

            return result;
        }

        private MaskedString ExpandVariableValue(VariableNamespace configurationVariableNamespace, string variableValue)
        {
            // Build a variable provider and root descriptor with just local variable information, nothing else since this is
            // for display only
            var configurationVariableProvider =
                Continua.Stepping.Variables.Descriptors.NamespaceDescriptor.NewFromNamespace(configurationVariableNamespace);
            // Zero is passed as the root descriptor's first argument, with the server host url and
            // name.
            var rootDescriptor = new RootDescriptor(0, _serverInfo.HostUrl, _serverInfo.HostName);

            // Build two variable expansion engines. The main difference is using the maskedEngine includes directives that
            // mask the output from any secure variables.
            var maskedEngine = new QueryExpansionEngine(configurationVariableProvider, rootDescriptor, returnMaskedStrings: true);
            var unmaskedEngineForMaskedValue = new QueryExpansionEngine(configurationVariableProvider, rootDescriptor, returnMaskedStrings: false);

            // Expand the variable value and return the value in both a masked and unmasked form
            var unmaskedResults = unmaskedEngineForMaskedValue.Expand(variableValue);
            var maskedResults = maskedEngine.Expand(variableValue);
            // If the masked engine returns nothing, the raw input is returned with an empty
            // MaskedValue.
            var returnValue = new MaskedString { Value = variableValue, MaskedValue = string.Empty };

            if (maskedResults is not null)
            {
                // The masked engine's output goes into MaskedValue and the unmasked engine's output
                // goes into Value.
                returnValue.MaskedValue = maskedResults.ToString();

                var unmaskedValue = unmaskedResults.GetValue();
                // If the unmasked expansion gives no value, the masked text is used for both
                // fields.
                returnValue.Value = unmaskedValue is null ? maskedResults.ToString() : unmaskedValue.ToString();
            }
            
            return returnValue;
        }

        /// <summary>
        /// Checks the server variable exists.
        /// </summary>
        /// <param name="build">The build.</param>
        /// <param name="variableName">Name of the variable.</param>
        /// <returns></returns>
        public ValueTuple<bool, string> CheckServerVariableExists(Build build, string variableName)
        {
            // A missing build, variable set or parent namespace reports as not found instead of
            // throwing. The message is null only when the variable exists.
            var configurationVariableNamespace = build?.Variables?.Parent;
            if (configurationVariableNamespace is null)
            {
                return new ValueTuple<bool, string>(false,
                    $"Could not resolve variable '{variableName}' as the configuration variable namespace could not be loaded.");
            }

            if (!configurationVariableNamespace.TryResolve(variableName, out _))
            {
                return new ValueTuple<bool, string>(false, $"Could not resolve variable '{variableName}' as it does not exist.");
            }

            return new ValueTuple<bool, string>(true, null);
        }
        #endregion Server Variables
    }
}

using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using System;
using System.IO;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.WebApp
{
    /// <summary>
    /// Deploy artefact to an Azure web App
    /// </summary>
    [PlugIn("Deployment", "Deploy Azure Web App", IsPremium = true, DefaultInstanceName = "Deploy Azure Web App [${WebAppId}]",
        HelpUrlKey = "AzureDeployWebAppActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1), PlugInGroupOrder("Settings", 2), PlugInGroupOrder("Variables", 3),
        PlugInGroupOrder("Options", 4), PlugInGroupOrder("Environment", 5)]
    [DataContract]
    public class AzureDeployWebAppAction : AzureActionBase
    {
        /// <summary>
        /// Resolved path of what gets uploaded. It starts as the expanded Source and is replaced by
        /// the zip path after OnBeforeExecute. Null means it has not been resolved yet for this
        /// run.
        /// </summary>
        private string _sourceZipPath;

        #region IBuildStepAction Members

        /// <summary>
        /// Resource Id of the Web App to deploy to. Stored as hidden control to filter based on selection in web app filter control.
        /// </summary>
        [DataMember(Order = 10), PlugInProperty("Settings", "WebAppId", Order = 10,
            Type = PlugInPropertyType.Hidden, Description = "Hidden control to store action identifier."), 
            ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "ResourceIds", FieldIfFalse = "WebAppName")]
        public string WebAppId { get; set; }

        /// <summary>
        /// Source to publish to Azure (zip file, war file or directory).
        /// </summary>
        [DataMember(Order = 11), PlugInProperty("Settings", "Source File or Directory", Order = 11,
             Expandable = true, IsRequired = true, Validation = PluginValidationType.Path, 
            Type = PlugInPropertyType.Text, Description = "Path to zip file or directory to deploy to Azure [--src]")]
        public string Source { get; set; }

        /// <summary>
        /// Whether to identify the web apps by resource ids
        /// </summary>
        [DataMember(Order = 12), PlugInProperty("Settings", "Use Resource Id(s)", Order = 12, Type = PlugInPropertyType.Boolean)]
        public bool UseResourceIds { get; set; }

        /// <summary>
        /// Name of the web app to deploy to
        /// </summary>
        [DataMember(Order = 13), PlugInProperty("Settings", "Web App Name", Order = 13,
             Expandable = true, IsRequired = true, Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text, Description = "Name of the web app to deploy to. [--name]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string WebAppName { get; set; }

        /// <summary>
        /// Name of the resource group to where the web app is located
        /// </summary>
        [DataMember(Order = 14), PlugInProperty("Settings", "Resource Group", Order = 14,
             Expandable = true, IsRequired = true, Validation = PluginValidationType.None,
             CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$", CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
             Type = PlugInPropertyType.Text, Description = "Name of the resource group the web app is under. [--resource-group]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string ResourceGroup { get; set; }
        
        /// <summary>
        /// Resource Ids of the Web App to deploy to
        /// </summary>
        [DataMember(Order = 15), PlugInProperty("Settings", "Resource ID(s)", Order = 15,
             Expandable = true, IsRequired = true,
            Type = PlugInPropertyType.Memo, Description = "List of web app resource IDs. One ID per line. [--ids]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
        public string[] ResourceIds { get; set; }

        /// <summary>
        /// The name of the slot,  Default to the production slot if not specified
        /// </summary>
        [DataMember(Order = 16), PlugInProperty("Settings", "Slot", Group = "Settings", Order = 16, Validation = PluginValidationType.None, Expandable = true,
             Type = PlugInPropertyType.Text, Description = "The name of the slot. Leave empty to default to the production slot. [--slot]")]
        public string Slot { get; set; }

        /// <summary>
        /// Command Timeout
        /// </summary>
        [DataMember(Order = 17), PlugInProperty("Settings", "Command Timeout (in seconds)", Group = "Settings", UseSmallInputBox = true, Default = "0",
            Order = 17, Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, 
            Description = "The time in seconds to wait for the deployment to complete. Leave zero to wait until complete. [--timeout]")]
        public int Timeout { get; set; }

        #region Build Variable Output control

        /// <summary>
        /// Name of build variable to set to the id of the deployment.
        /// </summary>
        [DataMember(Order = 18), PlugInProperty("Variables", "Deployment ID", Group = "Variables", Order = 18,
            Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
             ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the id of the deployment.")]
        public string IdVariable { get; set; }
        
        /// <summary>
        /// Name of build variable to set to the site name of the deployed web app.
        /// </summary>
        [DataMember(Order = 19), PlugInProperty("Variables", "Site Name", Group = "Variables", Order = 19,
            Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
             ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the site name of the deployed web app.")]
        public string SiteNameVariable { get; set; }
        
        /// <summary>
        /// Name of build variable to set to the URL of the deployment.
        /// </summary>
        [DataMember(Order = 20), PlugInProperty("Variables", "Deployment URL", Group = "Variables", Order = 20,
            Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
             ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the URL the deployment.")]
        public string DeploymentUrlVariable { get; set; }
        
        /// <summary>
        /// Name of build variable to set to the URL of the deployment log.
        /// </summary>
        [DataMember(Order = 21), PlugInProperty("Variables", "Deployment Log URL", Group = "Variables", Order = 21,
            Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
             ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the URL of the deployment log.")]
        public string DeploymentLogUrlVariable { get; set; }

        #endregion

        /// <summary>
        /// Clears the cached source path so each run re-expands Source instead of reusing a
        /// previous run's zip.
        /// </summary>
        public override void Initialise()
        {
            _sourceZipPath = null;
        }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            // Expands Source only on the first pass. An earlier failure sets this to empty rather
            // than null, so a retry is not re-expanded and stops at the blank check below.
            if (_sourceZipPath == null)
                _sourceZipPath = context.ExpandSafeString(Source, "Source File or Directory");
            if (string.IsNullOrWhiteSpace(_sourceZipPath))
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to deploy. No value was specified for the Source File or Directory."));
                return false;
            }

            // Relative paths are resolved against the workspace. An existing file is uploaded as
            // is, a directory is zipped first, and anything else fails the step.
            var anchoredPath = context.AnchorPathToWorkspace(_sourceZipPath);
            var zipPath = string.Empty;
            if (Alphaleonis.Win32.Filesystem.File.Exists(anchoredPath))
                zipPath = anchoredPath;
            else if (Alphaleonis.Win32.Filesystem.Directory.Exists(anchoredPath))
            {
                // Each run uses a unique archive name under the workspace, so concurrent or
                // repeated deployments do not overwrite one another's zip.
                zipPath = context.AnchorPathToWorkspace(string.Format(@".ci_deployment_zips\deployment{0}.zip", Guid.NewGuid().ToShortString()));
                try
                {
                    ZipCompression.CreateArchiveWithFolderContents(anchoredPath, zipPath,
                        (message) =>
                        {
                            // Archive progress messages are only logged when LogOutput is on,
                            // keeping large folders from flooding the log.
                            if (LogOutput)
                                context.SendLogMessage(new Message(MessageStatusType.Information, message));
                        });
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while creating deployment archive '" + zipPath + "': " + e.Message));
                    // Set to empty, not null, so the failed source is not re-expanded within this
                    // run.
                    _sourceZipPath = string.Empty;
                    return false;
                }
            }
            else
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "The file or directory to deploy '" + anchoredPath + "' was not found"));
                return false;
            }

            // From here on, the field holds the file actually passed to --src, never the original
            // directory.
            _sourceZipPath = zipPath.Trim();
            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// Always uses config-zip, with --src set to the file prepared in OnBeforeExecute. When
        /// targeting by resource ids, --slot and --timeout still apply.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var commandLine = new ProcessArguments();
            commandLine.Add("webapp");
            commandLine.Add("deployment");
            commandLine.Add("source");

            // This must always be there to support WAR file deployment
            commandLine.Add("config-zip");

            AppendCommonArgs(commandLine, context);
            // The path is double-quoted because workspace paths may contain spaces.
            if (!string.IsNullOrWhiteSpace(_sourceZipPath))
                commandLine.AddWithValue("--src", _sourceZipPath, QuoteType.Double);

            // These ids are handled the same way as in the delete action: blank lines are skipped,
            // and the rest are joined with single spaces and passed unquoted as separate values.
            if (UseResourceIds)
            {
                var resourceIds = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");
                var formattedIds = string.Empty;
                foreach (var resourceId in resourceIds)
                {
                    if (!string.IsNullOrWhiteSpace(resourceId))
                        formattedIds += resourceId.Trim() + " ";
                }

                if (!string.IsNullOrWhiteSpace(formattedIds))
                    commandLine.AddWithValue("--ids", formattedIds.Trim(), QuoteType.None);

                // Targeting by id leaves --name and --resource-group off the command.
            }

            // Web App name
            var formattedAppName = context.ExpandSafeString(WebAppName, "Web App Name");
            if (!UseResourceIds && !string.IsNullOrWhiteSpace(formattedAppName))
                commandLine.AddWithValue("--name", formattedAppName.Trim(), QuoteType.Double);

            // Resource Group
            var formattedResourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
            if (!UseResourceIds && !string.IsNullOrWhiteSpace(formattedResourceGroup))
                commandLine.AddWithValue("--resource-group", formattedResourceGroup.Trim(), QuoteType.Double);

            // Slot
            var formattedSlot = context.ExpandSafeString(Slot, "Slot");
            if (!string.IsNullOrWhiteSpace(formattedSlot))
                commandLine.AddWithValue("--slot", formattedSlot.Trim(), QuoteType.Double);

            // Zero or a negative value omits --timeout, so the tool waits until the deployment
            // completes.
            if (Timeout > 0)
            {
                var formatted = Timeout.ToString();
                commandLine.AddWithValue("--timeout", formatted);
            }

            return commandLine;
        }

        /// <summary>
        /// Source is checked before the base validation, so a missing source is reported first and
        /// a malformed path expression is rejected at design time, not at run time.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(Source))
                throw new ValidationException("Source File or Directory is required");

            ExpressionUtils.ValidateExpressionPathField(Source, "Source File or Directory");
            return base.Validate(context);
        }

        /// <summary>
        /// Let derived classes change the way output is interpreted. Returns true if exit code is zero unless overridden by derived class
        /// </summary>
        /// <param name="context"></param>
        /// <param name="commandName"></param>
        /// <param name="exitCode"></param>
        /// <param name="consoleOutput"></param>
        /// <returns></returns>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            // The base result is the exit-code check. A parse step only runs on success, and only
            // for the "main" command.
            var result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

            // We are only interested in the stream going to stdout when 
            // interpreting the results to look for a JSON object of the results
            if (!result || commandName != "main")
                return result;

            try
            {
                // Only the first JSON object in the output is read. If none is found, the step
                // fails even when the exit code was zero.
                var jsonObject = consoleOutput.ExtractFirstJsonObject();
                if (jsonObject == null)
                    return false;

                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

                // Every field is logged under one "Results" group. Only id, site_name, url and
                // log_url are kept for the build variables.
                var deploymentId = ExtractAndOutputJsonValue(context, jsonObject, "ID", "id");
                ExtractAndOutputJsonValue(context, jsonObject, "Message", "message");
                ExtractAndOutputJsonValue(context, jsonObject, "Deployer", "deployer");
                ExtractAndOutputJsonValue(context, jsonObject, "Received Time", "received_time");
                ExtractAndOutputJsonValue(context, jsonObject, "End time", "end_time");
                var siteName = ExtractAndOutputJsonValue(context, jsonObject, "Site Name", "site_name");
                var deploymentUrl = ExtractAndOutputJsonValue(context, jsonObject, "Deployment URL", "url");
                var deploymentLogUrl = ExtractAndOutputJsonValue(context, jsonObject, "Deployment Log URL", "log_url");
                ExtractAndOutputJsonValue(context, jsonObject, "Active", "active");
                ExtractAndOutputJsonValue(context, jsonObject, "Complete", "complete");
                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));

                // The variables are set after the log group closes. Which variables get written
                // depends on what was selected, and an unselected variable is presumably ignored
                // by SetVariableValue.
                SetVariableValue(context, IdVariable, deploymentId);
                SetVariableValue(context, SiteNameVariable, siteName);
                SetVariableValue(context, DeploymentUrlVariable, deploymentUrl);
                SetVariableValue(context, DeploymentLogUrlVariable, deploymentLogUrl);
            }
            catch (JsonReaderException e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + e.Message));
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Let derived classes change the way console output messages are handled
        /// </summary>
        /// <param name="context"></param>
        /// <param name="commandName"></param>
        /// <param name="processOutput"></param>
        /// <param name="isErrorStream"></param>
        /// <param name="isWarning"></param>
        /// <returns></returns>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput,
            bool isErrorStream = false, bool isWarning = false)
        {
            // Standard output from "main" is suppressed only at Detailed log level; returning null
            // withholds the raw JSON from the log, since OnInterpretResult shows the parsed
            // results instead. Error output, warnings and other commands always take the base
            // handling.
            if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
                return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

            return null;
        }
    }
}

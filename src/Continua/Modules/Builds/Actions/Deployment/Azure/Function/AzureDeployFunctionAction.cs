/*
 * Turns the Source setting into a zip archive and builds the arguments for a `functionapp
 * deployment source config-zip` command that deploys it to an Azure function app. OnBeforeExecute
 * resolves Source first and stores the zip path in _sourceZipPath, and GetCommandLine later reads
 * that field for --src, so the two must run in that order. UseResourceIds picks the target: either
 * --ids, or --name with --resource-group. After the "main" command succeeds, OnInterpretResult
 * reads the first JSON object in the console output, logs its fields under a "Results" group and
 * copies four of them into user-chosen build variables. HandleProcessOutput hides the main
 * command's standard output at Normal log level.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Function
{
	/// <summary>
	/// The class representing the AzureDeploy Function Action allows users to
	/// execute deployments based on the azure function 'deploy' command in the cli
	/// </summary>
	[DataContract, PlugIn("Deployment", "Deploy Azure Function", 
		IsPremium = true,
		DefaultInstanceName = "Deploy Azure Function [${FunctionId}]",
		HelpUrlKey = "AzureDeployFunctionActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	
	// ### Order the plug-in property groups
	[PlugInGroupOrder("Authentication", 1)]
	[PlugInGroupOrder("Settings", 2)]
	[PlugInGroupOrder("Variables", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public class AzureDeployFunctionAction : AzureActionBase
	{
		// Hidden
		// ============================== >>
		private string _sourceZipPath;

		/// <summary>
		/// Hidden value that the default instance name "Deploy Azure Function [${FunctionId}]"
		/// refers to; the conditional rule takes it from ResourceIds when UseResourceIds is "True",
		/// otherwise from FunctionName.
		/// </summary>
		[DataMember(Order = 10), PlugInProperty("Settings", "FunctionId", Order = 10,
		 Type = PlugInPropertyType.Hidden,
		 Description = "Hidden control to store action identifier.")]

		[ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True",
		 FieldIfTrue = "ResourceIds",
		 FieldIfFalse = "FunctionName")]

		public string FunctionId { get; set; }
		// << ============================== 

		// Settings
		// ============================== >>
		[DataMember(Order = 11), PlugInProperty("Settings", "Source File or Directory", Order = 11,				
			 Type = PlugInPropertyType.Text, 
			 IsRequired = true, 
			 Expandable=true,
			 Description = "Path to zip file or directory to deploy to Azure [--src]")]
		public string Source { get; set; }
		
		/// <summary>
		/// Switches the visible fields between FunctionName/ResourceGroup and ResourceIds, and
		/// makes GetCommandLine emit --ids instead of --name and --resource-group.
		/// </summary>
		[DataMember(Order = 12), PlugInProperty("Settings", "Use Resource Id(s)", Order = 12, Type = PlugInPropertyType.Boolean)]		 
		public bool UseResourceIds { get; set; }


		[DataMember(Order = 13), PlugInProperty("Settings", "Function Name", Order = 13,
			Type = PlugInPropertyType.Text, Expandable=true, IsRequired = true,
			Validation = PluginValidationType.None,					
			Description = "Name of the function app to deploy to. [--name]")]

		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
		public string FunctionName { get; set; }

		
		/// <summary>
		/// The regex needs at least two characters, and the last one must not be a dot. For example
		/// "my-rg" passes and "my-rg." fails.
		/// </summary>
		[DataMember(Order = 14), PlugInProperty("Settings", "Resource Group", Order = 14,
			Type = PlugInPropertyType.Text,Expandable=true, IsRequired = true,
			Validation = PluginValidationType.None,
			CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
			CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
			Description = "Name of the resource group the function app is under. [--resource-group]")]

		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
		public string ResourceGroup { get; set; }


		/// <summary>
		/// Each line is one ID; GetCommandLine drops blank entries and joins the rest with single
		/// spaces.
		/// </summary>
		[DataMember(Order = 15), PlugInProperty("Settings", "Resource ID(s)", Order = 15,
		 Type = PlugInPropertyType.Memo, Expandable=true, IsRequired = true,
		 Description = "List of web app resource IDs. One ID per line. [--ids]")]

		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
		public string[] ResourceIds { get; set; }


		/// <summary>
		/// Zero leaves --timeout off the command line; only values above zero are passed.
		/// </summary>
		[DataMember(Order = 16),
			PlugInProperty("Settings", "Command Timeout (in seconds)", Order = 16,
				Group= "Settings",				
				Type = PlugInPropertyType.Numeric,
				Validation = PluginValidationType.PositiveIntegerOr0,
				Default = "0", 
				UseSmallInputBox = true, 
				Description = "The time in seconds to wait for the deployment to complete. Leave zero to wait until complete. [--timeout]")]

		public int Timeout { get; set; }
		// << ============================== 


		// Option to get back the resourcename and version number from build variables
		// ============================= >>
		[DataMember(Order = 17), PlugInProperty("Variables", "Deployment ID",
		 Group = "Variables", Order = 17,
		 Type = PlugInPropertyType.Selection,
		 ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
		 ValueOptionsGetterBlankSelectionText = "(select a variable)",
		 Expandable = true,
		 Description = "Select the name of the build variable to set with the id of the deployment.")]
		public string IdVariable { get; set; }


		/// <summary>
		/// OnInterpretResult fills this variable from the "site_name" field; the other variable
		/// selectors map to "id", "url" and "log_url" in the same way.
		/// </summary>
		[DataMember(Order = 18), PlugInProperty("Variables", "Site Name",
		 Group = "Variables", Order = 18,
		 Type = PlugInPropertyType.Selection,
		 ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
		 ValueOptionsGetterBlankSelectionText = "(select a variable)",
		 Expandable = true,
		 Description = "Select the name of the build variable to set with the site name of the deployed function app.")]
		public string SiteNameVariable { get; set; }


		[DataMember(Order = 19), PlugInProperty("Variables", "Deployment URL",
		 Group = "Variables", Order = 19,
		 Type = PlugInPropertyType.Selection,
		 ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
		 ValueOptionsGetterBlankSelectionText = "(select a variable)",
		 Expandable = true,
		 Description = "Select the name of the build variable to set with the URL the deployment.")]
		public string DeploymentUrlVariable { get; set; }


		[DataMember(Order = 20), PlugInProperty("Variables", "Deployment Log URL",
		 Group = "Variables", Order = 20,
		 Type = PlugInPropertyType.Selection,
		 ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
		 ValueOptionsGetterBlankSelectionText = "(select a variable)",
		 Expandable = true,
		 Description = "Select the name of the build variable to set with the URL of the deployment log.")]
		public string DeploymentLogUrlVariable { get; set; }
		// << ============================= 

		
		/// <summary>
		/// Initialise any instance variables
		/// </summary>
		public override void Initialise()
		{
			// Clearing the cached path makes OnBeforeExecute expand Source again; otherwise a path
			// resolved on an earlier run would be reused.
			_sourceZipPath = null;
		}


		/// <summary>
		/// Executed before the command is cosntructed
		/// </summary>
		/// <param name="context">The parent stepping context</param>
		/// <returns>True if everything goes ok, false otherwise</returns>
		protected override bool OnBeforeExecute(IBuildSteppingContext context)
		{
			// Source is expanded only while the field is null, so a value already set by an
			// earlier call is kept. After a failed archive the field holds an empty string, so
			// this branch is skipped and the blank check below rejects the run until Initialise
			// resets it.
			if(_sourceZipPath==null)
				_sourceZipPath = context.ExpandSafeString(Source, "Source File or Directory");


			// An expansion that yields nothing or only whitespace stops the action here, before
			// any command line is built.
			if (string.IsNullOrWhiteSpace(_sourceZipPath)) 
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, "Nothing to deploy. No value was specified for the Source File or Directory.", true));
				return false;
			}

			
			// Relative paths are resolved against the workspace before the file and directory
			// checks, so both checks see the same anchored path.
			string _sourceZipPathAnchored = context.AnchorPathToWorkspace(_sourceZipPath);
			string _sourcePathToDeploy = string.Empty;

			// If the source path is a zip file, use it.
			if (Alphaleonis.Win32.Filesystem.File.Exists(_sourceZipPathAnchored))
			{
				// An existing file is passed as it is; its contents or extension are not checked
				// here.
				_sourcePathToDeploy = _sourceZipPathAnchored;
			}
			// Else if it's a directory, then we'll create a zip file with the contents of the directory and deploy it 
			else if (Alphaleonis.Win32.Filesystem.Directory.Exists(_sourceZipPathAnchored))
			{
				// Twelve random characters give each generated archive its own name under
				// .ci_deployment_zips in the workspace, so repeated runs do not overwrite one
				// another's archives.
				_sourcePathToDeploy = context.AnchorPathToWorkspace(@".ci_deployment_zips\deployment_" + Continua.Shared.Utils.Random.GetRandomString(12) + ".zip");


				try
				{
					// Progress messages from the zipping callback reach the build log only when
					// LogOutput is set.
					ZipCompression.CreateArchiveWithFolderContents(_sourceZipPathAnchored, _sourcePathToDeploy,
						(message) =>
						{
							if (LogOutput)
							{
								context.SendLogMessage(new Message(MessageStatusType.Information, message, true));
							}
						}
					);
				}
				catch (Exception e)
				{
					// The error names the archive path that was being written, and the cached
					// source is set to empty so that later calls do not reuse it.
					context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while creating deployment archive '{_sourcePathToDeploy}': {e.Message}", true));
					_sourceZipPath = string.Empty;
					return false;
				}
			}
			else
			{
				// A path that is neither an existing file nor an existing directory ends the
				// action with an error and leaves the cached path unchanged.
				context.SendLogMessage(new Message(MessageStatusType.Error, $"The file or directory to deploy '{_sourceZipPathAnchored}' was not found", true));
				return false;
			}

			// Normalise source zip path
			_sourceZipPath = _sourcePathToDeploy.Trim();

			// The base class runs only after the source has been resolved into a deployable zip
			// path.
			return base.OnBeforeExecute(context);
		}


		/// <summary>
		/// Sets the command line for execution
		/// </summary>
		/// <param name="context">The context</param>
		/// <returns>A process arguments object</returns>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// Arguments are added in this order: the four command words, the common arguments,
			// --src, the target (--ids, or --name and --resource-group), then --timeout.
			ProcessArguments processArguments = new ProcessArguments();


			// Add the main commands
			processArguments.Add("functionapp");
			processArguments.Add("deployment");
			processArguments.Add("source");
			processArguments.Add("config-zip");

			
			// Set any common args like where processing happens
			AppendCommonArgs(processArguments, context);

			
			// Add the source files
			if (!string.IsNullOrWhiteSpace(_sourceZipPath))
				processArguments.AddWithValue("--src", _sourceZipPath, QuoteType.DoubleQuotes);
			

			// If using ids, then handle that, otherwise just create with a name and resource group provided.
			if (UseResourceIds)
			{
				// Get IDs
				string[] ids = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");

				// Concatenate them into a space separated string
				string resourceIdsString = string.Empty;				
				// Example: expanded IDs ["  /a ", "", "/b"] build "/a /b ", which is trimmed to
				// "/a /b". It is added unquoted, so each ID reaches the command as a separate
				// token.
				foreach (string id in ids)
				{				
					if(!string.IsNullOrWhiteSpace(id))
						resourceIdsString += id.Trim() + " ";
				}
				
				// Add the resource IDs
				if(!string.IsNullOrWhiteSpace(resourceIdsString))
					processArguments.AddWithValue("--ids", resourceIdsString.Trim(), QuoteType.Never);
				
			}
			else
			{
				// Get the expanded function name and create
				string _funcNameAnchored = context.ExpandSafeString(FunctionName, "Function Name");				
				// A blank expanded name adds no --name argument at all, and the name is trimmed
				// before it is double-quoted.
				if(!string.IsNullOrWhiteSpace(_funcNameAnchored)) 
                        processArguments.AddWithValue("--name", _funcNameAnchored.Trim(), QuoteType.DoubleQuotes);				

				
				// Get the expanded resource group
				string _resourceGroupAnchored = context.ExpandSafeString(this.ResourceGroup, "Resource Group");
				// As with the name, a blank resource group is left out and a non-blank one is
				// trimmed and double-quoted.
				if(!string.IsNullOrWhiteSpace(_resourceGroupAnchored)) 
					processArguments.AddWithValue("--resource-group", _resourceGroupAnchored.Trim(), QuoteType.DoubleQuotes);
			}

			// If a timeout (in seconds) is specified, add that.
			if (Timeout > 0)			
				processArguments.AddWithValue("--timeout", Timeout.ToString(), QuoteType.Never);

			
            // The returned arguments contain only what the settings produced; optional values that
            // were empty are simply absent.
            return processArguments;
		}


		/// <summary>
		/// A method to validate the field values
		/// </summary>
		/// <param name="context">The parent stepping context</param>
		/// <returns>True if everything goes ok, false otherwise</returns>
		public override bool Validate(IExpansionContext context)
		{
			// Source is the only field this override checks itself, and an empty or
			// whitespace-only value throws instead of returning false.
			if (string.IsNullOrWhiteSpace(this.Source))
				throw new ValidationException("Source File or Directory is required");
			
			// Source is also checked as an expression path field before base validation runs.
			ExpressionUtils.ValidateExpressionPathField(this.Source, "Source File or Directory");

			return base.Validate(context);
		}


		/// <summary>
		/// The base result wins: a failure is returned unchanged, and commands other than "main"
		/// skip the JSON handling.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
		{
			bool success = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

			if (!success) return success;

			if (commandName != "main") return success;

			// Parse output into json object			

			try
			{
				// A successful exit with no JSON object in the output is still reported as a
				// failure.
				JObject output = StringExtensions.ExtractFirstJsonObject(consoleOutput);
				if (output == null) return false;

				// Output result JSON to log
				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

			
				// Each call pairs a display label with a JSON key; only the deployment ID, site
				// name, deployment URL and log URL are used after these calls.
				string deploymentId = ExtractAndOutputJsonValue(context, output, "ID", "id");
				string message = ExtractAndOutputJsonValue(context, output, "Message", "message");
				string deployer = ExtractAndOutputJsonValue(context, output, "Deployer", "deployer");
				string received = ExtractAndOutputJsonValue(context, output, "Received Time", "received_time");
				string end_time = ExtractAndOutputJsonValue(context, output, "End time", "end_time");
				string siteName = ExtractAndOutputJsonValue(context, output, "Site Name", "site_name");
				string deployment_url = ExtractAndOutputJsonValue(context, output, "Deployment URL", "url");
				string deployment_log_url = ExtractAndOutputJsonValue(context, output, "Deployment Log URL", "log_url");
				string active = ExtractAndOutputJsonValue(context, output, "Active", "active");
				string complete = ExtractAndOutputJsonValue(context, output, "Complete", "complete");

				// The Results group is closed before any variables are set, so variable messages
				// fall outside it.
				context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));

				// Set variables
				SetVariableValue(context, this.IdVariable, deploymentId);
				// Each selector is paired with the value read from its own JSON key, so changing a
				// key above changes what that variable receives.
				SetVariableValue(context, this.SiteNameVariable, siteName);
				SetVariableValue(context, this.DeploymentUrlVariable, deployment_url);
				SetVariableValue(context, this.DeploymentLogUrlVariable, deployment_log_url);
			
			}
			catch (JsonReaderException e)
			{
				// Only JSON reader errors are caught here; any other exception leaves this method.
				context.SendLogMessage(new Message(MessageStatusType.Error, $"An exception occurred while parsing json in result: {e.Message}", true));
				return false;
			}
			
			return true;
		}

		
		/// <summary>
		/// Standard output of the main command is dropped by returning null when LogLevel is
		/// Normal. Error output, warnings, other log levels and other commands all take the base
		/// path; for example, a Verbose level passes the main command's output through.
		/// </summary>
		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
		{
			// Do default behaviour if this is NOT standard output, OR we're showing verbose output, OR it's not the main command
			if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")			
				return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
			

			// Else suppress						
			return null;			
		}
	}
}

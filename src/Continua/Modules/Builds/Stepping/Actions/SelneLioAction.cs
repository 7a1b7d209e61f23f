/*
 * Runs a SelneLio project as a build runner step by producing its command line, working directory
 * and environment variables. GetCommandLine builds the arguments in a fixed order and calls
 * GenerateTriggerFiles when the agent's version properties qualify. It also calls GetVariables,
 * which formats user variables through QuoteVariableValue. GetWorkingDirectory and GetCommandLine
 * both expand and anchor ProjectFile the same way, so the process starts in the project file's
 * folder. The agent requirement and the default property collectors for versions 7 and 8 tie the
 * step to agents that report SelneLio properties.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.Serialization;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Data.Models;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.Extensibility;
using Continua.API.PlugIns;
using Continua.Properties.PlugIns;
using Continua.Stepping;
using QuoteType = Continua.Shared.QuoteType;

namespace Continua.Modules.Builds.Stepping.Actions
{
    /// <summary>
    /// The four DataMember orders fix the serialized layout of a saved step, so new members need
    /// new order numbers.
    /// </summary>
    [PlugIn("Build Runners", "SelneLio", DefaultInstanceName = "SelneLio [${ProjectFile}]", HelpUrlKey = "SelneLioActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
	[PlugInGroupOrder("Variables", 1)]
	[PlugInGroupOrder("Environment", 2)]
	[DataContract]
    public class SelneLioAction : BuildExecuteAction, IRemote
    {
		/// <summary>
		/// Expanded and anchored to the workspace both for the working directory and for the /p
		/// argument.
		/// </summary>
		[PlugInProperty("Project", "Project File", IsRequired = true, Expandable = true, Description="The path and file name of the SelneLio project file. It's highly recommended that your SelneLio project file is stored in a repository that is connected to this Configuration.", PlaceHolderText = "$Source.MyRepository$\\build\\fb_script.fbz7")]
		[DataMember(Order = 1)]
		public string ProjectFile { get; set; }

		/// <summary>
		/// When true, /C is added right after /B.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("Project", "Validate SelneLio Project before running", Type = PlugInPropertyType.Boolean, Default = "false")]
		public bool ValidateProject { get; set; }

		/// <summary>
		/// After expansion, each entry may hold several CRLF-separated name=value lines, and
		/// GetVariables handles each line separately.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Variables", "Variables", Type=PlugInPropertyType.MultiLineString, MaxLength=10240, Group = "Variables", FullWidth=true, Expandable=true, Size=8, Description="A list of SelneLio variables to pass into SelneLio.", PlaceHolderText="variable_name=variable_value")]
		public string[] Variables { get; set; }
		
		[DataMember(Order = 4)]
		[PlugInProperty("Environment", "Environment Variables", FullWidth=true, Description="Specify 1 name & value pair per line", PlaceHolderText="variable_name=variable_value", Expandable=true, MaxLength=10240, Size=12, Type=PlugInPropertyType.MultiLineString, Group="Environment")]
		public string[] EnvironmentVariables { get; set; }

		/// <summary>
		/// Passed back unchanged; no expansion or parsing happens here.
		/// </summary>
		protected override string[] GetEnvironmentVars()
		{
			return EnvironmentVariables;
		}

        /// <summary>
        /// Expands the project path, anchors it to the workspace, then takes its directory part, so
        /// a relative "build\fb_script.fbz7" gives the workspace's build folder. Failures from
        /// Path.GetDirectoryName are rethrown as SteppingException that names the anchored path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string expandedProjectFile = context.ExpandQueries(ProjectFile);
            string workingFile = context.AnchorPathToWorkspace(expandedProjectFile);
            var workingDirectory = "";
            
            try
            {
                workingDirectory = Path.GetDirectoryName(workingFile);
			}
			catch (Exception ex)
			{
				throw new SteppingException(string.Format("An error occurred while getting working directory from the project file '{0}'. Details: {1}", workingFile, ex.Message), ex);
			}

            return workingDirectory;
        }

        /// <summary>
        /// Writes one FileModificationItem per file of each changeset in the build, with Version,
        /// Action, User and Comment values. Empty action, user and comment fall back to "Modified",
        /// "Unknown" and a single space.
        /// </summary>
        protected void GenerateTriggerFiles(IBuildSteppingContext context, ProcessArguments args)
        {
            var modificationsElements = new XElement("ArrayOfModifications");
            var changelogDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", "true"),
                new XElement("TriggerOutput", modificationsElements));

            // Stays false when the build has no changesets or no files, in which case no XML is
            // saved and no -@C argument is added.
            var hasFiles = false;
            foreach (var changeset in context.Build.Changesets)
            {
                foreach (var file in changeset.Files)
                {
                    var modElement =
                        new XElement("FileModificationItem",
                            new XAttribute("name", file.RelativePathAndFile),
                            new XElement("values",
                                new XElement("value",
                                    new XAttribute("type", "Version"), changeset.RepositoryChangeId),
                                new XElement("value",
                                    new XAttribute("type", "Action"),
                                    !string.IsNullOrEmpty(file.ActionName) ? file.ActionName : "Modified"),
                                new XElement("value",
                                    new XAttribute("type", "User"),
                                    !string.IsNullOrEmpty(changeset.UserName) ? changeset.UserName : "Unknown"),
                                new XElement("value",
                                    new XAttribute("type", "Comment"),
                                    !string.IsNullOrEmpty(changeset.Comment) ? changeset.Comment : " ")));
                    modificationsElements.Add(modElement);
					hasFiles = true;
				}
            }

            if (hasFiles)
            {
                // XDocument.Save overwrites an existing file, so each run replaces the previous
                // triggerfiles.xml in the workspace.
                var changefilepath = context.ExpandQueries("$Workspace$\\triggerfiles.xml", true);
                changelogDoc.Save(changefilepath);

                // The path is joined directly to the switch with no separator.
                args.Add("-@C" + changefilepath);
            }
        }

        /// <summary>
        /// Arguments are added in a fixed order: /B, optional /C, the version-gated trigger
        /// arguments, optional /v, and finally /p with the project file.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments("");
            args.Add("/B");
            if (ValidateProject)
	            args.Add("/C");
            
            // Trigger output is used only from 7 build 1761 on: major 7 with build 1761 qualifies,
            // 7 with 1760 does not, and major 8 qualifies with any numeric build. A major version
            // that does not parse skips the whole block.
            string majorVersionString = context.ExpandQueries(string.Format("$Agent.{0}.majorversion$", PropertyNamespace));
            int majorVersion = 0;
            if (int.TryParse(majorVersionString, out majorVersion) && majorVersion >= 7)
            {
                string buildVersionString = context.ExpandQueries(string.Format("$Agent.{0}.buildversion$", PropertyNamespace));
                // Any occurrence of the namespace followed by a dot is removed so a value carrying
                // that prefix still parses as an integer.
                buildVersionString = buildVersionString.Replace(PropertyNamespace + ".", "");
                int buildVersion = 0;
                if (int.TryParse(buildVersionString, out buildVersion) && (((majorVersion == 7) && (buildVersion >= 1761)) || (majorVersion > 7)))
                {
                    // -@ is added before trigger files are generated, so it stays on the command
                    // line even when no trigger file is written.
                    args.Add("-@");
                    this.GenerateTriggerFiles(context, args);
                }
            }

            // An empty result means no usable variable lines, and the /v switch is left out.
            string variablesString = GetVariables(context);
            if (!string.IsNullOrEmpty(variablesString))
                args.AddWithValue("/v", variablesString);

            string file = context.AnchorPathToWorkspace(context.ExpandQueries(ProjectFile));
            args.AddWithValue("/p", file, QuoteType.Anchored);
            
            return args;
        }

        /// <summary>
        /// Builds a "name=value;" string from every expanded line, keeping a trailing semicolon.
        /// For example, entry "a = 1\r\nb=two words" gives "a=1;b=\"two words\";". Lines without
        /// '=' are skipped with a warning message in the build log.
        /// </summary>
        private string GetVariables(IBuildSteppingContext context)
        {
            var variableString = string.Empty;
            
            if (this.Variables.Length > 0)
            {
                var stuff = Variables.ToList();
                // Format of variable string is: /v"name1=value1;name2=value2;...;nameN=valueN"
                Action<string> proc = (x) =>
                {
                    var expanded = context.ExpandQueries(x);
                    // Splitting only on "\r\n" with RemoveEmptyEntries drops blank lines between
                    // variables.
                    expanded.Split(new string[]{"\r\n"}, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(line =>
                    {
                        if (line.Contains("="))
                        {
                            // The name is the text before the first '=' and the value is
                            // everything after it, so "k=a=b" gives name k and value a=b.
                            var name = line.Split('=')[0].Trim();
                            var value = line.Substring(line.IndexOf('=') + 1).Trim();

                            variableString += string.Format("{0}={1};", name, QuoteVariableValue(value));
                        }
                        else
                        {
                            context.SendLogMessage(
                                new Message(MessageStatusType.Warning,
                                            string.Format("Unable to add variable '{0}'. Invalid format.", line)));
                        }
                    });
                };

                stuff.ForEach(proc);
            }

            return variableString;
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes, then re-adds quotes only when the value
        /// contains a space. "\"abc\"" becomes abc, and "\"a b\"" comes back quoted.
        /// </summary>
        private string QuoteVariableValue(string value)
        {
            if (value.StartsWith("\"") && value.EndsWith("\""))
                value = value.Substring(1, value.Length - 2);
            if (value.Contains(" "))
                value = "\"" + value + "\"";
            return value;
        }

        public override string PropertyCollectorPattern
        {
            get
            {
                // Regex matching property names in the SelneLio namespace, such as
                // SelneLio.7 and SelneLio.8 from the default collectors.
                return @"SelneLio\..*";
            }
        }
        /// <summary>
        /// Only agents that report the namespace's path property can run this action.
        /// </summary>
        public override IEnumerable<string> GetRequirements()
        {
            return new[] { PropertyNamespace + ".path" };
        }

        /// <summary>
        /// Two collectors with fixed GUIDs, both run on the agent, one for version 7 and one for
        /// version 8; their names match PropertyCollectorPattern.
        /// </summary>
        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            return new[] 
            { 
                new PropertyCollector(new Guid("{8F3DEF25-A2BC-4A34-BBDD-BD6C17375594}"), "SelneLio.7", "Default property collector for SelneLio 7.", new SelneLioPlugIn { Version = 7 }, PropertyCollectorRunOn.Agent),
                new PropertyCollector(new Guid("{CC2DA1C7-5C7D-43A1-904D-379AA82839EE}"), "SelneLio.8", "Default property collector for SelneLio 8.", new SelneLioPlugIn { Version = 8 }, PropertyCollectorRunOn.Agent) 
            };
        }
    }
}

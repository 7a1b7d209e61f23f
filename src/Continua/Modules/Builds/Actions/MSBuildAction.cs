using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Collections;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Defines an action to compile a .NET project.
	/// </summary>
	[DataContract]
	[PlugIn("Build Runners", "MSBuild", DefaultInstanceName = "MSBuild [${ProjectFile}]", HelpUrlKey = "MSBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Settings", 2)]
	[PlugInGroupOrder("Properties", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public class MSBuildAction : BuildExecuteAction
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="MSBuildAction" /> class.
		/// </summary>
		public MSBuildAction()
		{
			// These values apply to new instances. Node reuse is off by default to avoid nodes
			// that stay running and keep files locked, and 0 means the system default environment
			// length is used.
			Platform = MSBuildBitness.Default;
			DisableNodeReuse = true;
			MaxEnvironmentVariableLength = 0;
		}

		/// <summary>
		/// Called by the system when the execute action instance has been loaded
		/// </summary>
		/// <param name="deserialized">Whether the loading is as a result of deserialization or creation of a new instance.</param>
		public override void Loaded(bool deserialized)
		{
			base.Loaded(deserialized);
			if (!string.IsNullOrEmpty(PropertyNamespace))
			{
				// This renames namespaces saved in the older "DotNet" form so they still match the
				// "MSBuild" collector names and PropertyCollectorPattern.
				PropertyNamespace = PropertyNamespace.Replace("DotNet", "MSBuild");
			}
		}

		/// <summary>
		/// The project file or folder to build.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Paths", "Project File or Folder", Expandable = true, Description = "The path to a supported project file, solution file or a project folder. Leave blank to build the workspace folder.", PlaceHolderText = @"$Source.myRepository$\src\myProject.proj", UseFileSpecs = true, FileSpecs = "slnx?|.*proj")]
		public string ProjectFile { get; set; }


		/// <summary>
		/// The verbosity of the build log.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("Logging", "Verbosity", Default = "Normal", Description = "Specifies the amount of information to display in the build log. [/verbosity]", Type = PlugInPropertyType.Selection, Group = "Options", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public MSBuildVerbosity Verbosity { get; set; }

		/// <summary>
		/// The MSBuild process instances to spawn.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Behaviour", "Max CPU Count", Type = PlugInPropertyType.Numeric, Group = "Settings", Validation = PluginValidationType.PositiveIntegerOr0, Default = "0", Description ="The number of MSBuild processes to spawn. Set to 0 for default. [/maxcpucount]")]
		public int? MaxCPUCount { get; set; }

		/// <summary>
		/// The Node Reuse flag.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Behaviour", "Disable Node Reuse", Type = PlugInPropertyType.Boolean, Group = "Settings", Default = "True", Description = "Ensure this is ticked to disable reuse of MSBuild nodes. If this is not checked nodes will remain after the build finished. This may result in issues with files being locked in subsequent actions. [/nodeReuse]")]
		public bool DisableNodeReuse { get; set; }

		/// <summary>
		/// The targets to build in the project
		/// </summary>
		[DataMember(Order = 5)]
		[PlugInProperty("Behaviour", Expandable = true, Description = "Build the specified targets in the project. Separate targets by a semicolon. [/target]", PlaceHolderText = "compile;resources;deploy", Default = "build")]
		public string Targets { get; set; }

		/// <summary>
		/// The properties to pass to the MSBuild process.
		/// </summary>
		[DataMember(Order = 6)]
		[PlugInProperty("Properties", "Properties", Size = 12, Type = PlugInPropertyType.Memo, MaxLength = 10240, Group = "Properties", Expandable = true, Description = "Specify one MSBuild property per line. [/property]", PlaceHolderText = "property_name=property_value")]
		public string[] Properties { get; set; }

		/// <summary>
		/// The configuration
		/// </summary>
		[DataMember(Order = 8)]
		[PlugInProperty("Behaviour", "Configuration", Expandable = true, Description = "The configuration to build. [/property:configuration]", PlaceHolderText = "Release", Default = "Release")]
		public string Configuration { get; set; }

		/// <summary>
		/// The platform
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Behaviour", "Platform", Expandable = true, Description = "The platform to build. Leave blank to use the default for the specified configuration. [/property:platform]", Type = PlugInPropertyType.Text)]
		public string PlatformProperty { get; set; }

		/// <summary>
		/// The output path
		/// </summary>
		[DataMember(Order = 10)]
		[PlugInProperty("Behaviour", "Output Path", Expandable = true, Description = "The build's output path. [/property:outpath]", PlaceHolderText = @"$Workspace$\Output", Default = @"$Workspace$\Output")]
		public string OutputPath { get; set; }

		/// <summary>
		/// The tools version
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Behaviour", "ToolsVersion", Expandable = true, Group = "Settings", Description = "Specify the ToolsVersion to use, leave blank for default. [/toolsversion]", PlaceHolderText = "4.0")]
		public string ToolsVersion { get; set; }

		/// <summary>
		/// Which version of MSBuild to run
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Behaviour", "MSBuild Bitness", Description = "The bitness of the MSBuild executable.", Type = PlugInPropertyType.Selection, Group = "Settings", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public MSBuildBitness Platform { get; set; }

		/// <summary>
		/// The extra parameters
		/// </summary>
		[DataMember(Order = 13)]
		[PlugInProperty("Behaviour", "Extra Parameters", Expandable = true, Group = "Settings", Description = "Specify any extra command line parameters here.")]
		public string ExtraParams { get; set; }

		/// <summary>
		/// Maximum length of environment variables passed to MSBuild
		/// </summary>
		[DataMember(Order = 1004)]
		[PlugInProperty("Environment", "Maximum Environment Variable Length", Description = "Some versions of MSBuild fail with an error if the length of an environment variable is too long. Use this to truncate the value of environment variables passed to the MSBuild process. Leave as 0 to use the default system property.", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Default = "0", Order = 1004, Group = "Environment")]
		public override int MaxEnvironmentVariableLength { get; set; }

		/// <summary>
		/// Gets the working directory from the project file/folder.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>System.String.</returns>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			// A blank value becomes empty, so anchoring gives the workspace folder itself, as the
			// property description promises.
			string projectFile = string.IsNullOrWhiteSpace(ProjectFile) ? string.Empty : context.ExpandSafeString(ProjectFile, "Project File");

			string projectPath = context.AnchorPathToWorkspace(projectFile);
			try
			{
				// A folder is used as it is; for a file, its containing directory becomes the
				// working directory.
				return File.GetAttributes(projectPath).HasFlag(FileAttributes.Directory) ? projectPath : Path.GetDirectoryName(projectPath);
			}
			catch (Exception ex)
			{
				throw new SteppingException($"An error occurred while getting working directory from the project path '{projectPath}'. Details: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Returns the path to msbuild.exe from the property set collected by the MSBuild collector.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>System.String.</returns>
		protected override string GetExecutablePath(IBuildSteppingContext context)
		{
			// The folder comes from an agent property such as "$Agent.MSBuild.17.0.PathX64$", so
			// the suffix must match the names the collector publishes.
			return Shared.Utils.PathUtilities.Combine(context.ExpandSafeString("$Agent." + PropertyNamespace + "." + GetPlatformPropertyString("Path") + "$", null), "MSBuild.exe");
		}

		/// <summary>
		/// Adds platform qualifier to property name to be used in msbuild.exe path
		/// </summary>
		/// <param name="propertyName">The generic (i.e. non-platform-specific property name, e.g. 'Path'</param>
		/// <returns>System.String.</returns>
		protected string GetPlatformPropertyString(string propertyName)
		{
			switch (Platform)
			{
				case MSBuildBitness.X86: return propertyName + "X86";
				case MSBuildBitness.X64: return propertyName + "X64";
				case MSBuildBitness.Default:
				default: return propertyName;
			}
		}

		/// <summary>
		/// Override to support direct parameter specification. <see cref="P:ExtraParams" />
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>ProcessArguments.</returns>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			ProcessArguments argumentsBuilder = new ProcessArguments(":");

			argumentsBuilder.Add("/nologo");
			argumentsBuilder.AddWithValue("/verbosity", Enum.GetName(typeof(MSBuildVerbosity), Verbosity).ToLower());

			// This throws if Targets is null, because there is no null check; it depends on the
			// property's "build" default being set.
			if (Targets.Length > 0)
			{
				MaskedString commandLineTargets = context.ExpandStringWithMask(Targets, "Targets");

				string[] unmaskedTargets = commandLineTargets.Value.Trim().Split(';');
				string[] maskedTargets = commandLineTargets.MaskedValue.Trim().Split(';');
				var maskedValues = new List<string>();
				var values = new List<string>();

				for (int i = 0; i < unmaskedTargets.Length; i++)
				{
					string value = unmaskedTargets[i];
					// Each target is quoted unless it is already wrapped in quotes, so "a;b"
					// becomes "\"a\";\"b\"".
					if (!value.StartsWith("\"") || !value.EndsWith("\""))
					{
						value = "\"" + value + "\"";
					}

					values.Add(value);
					// If expansion gives fewer masked segments than unmasked ones, perhaps because
					// a secret contained ';', the extra targets are logged as asterisks so the
					// real value is never shown.
					string maskedValue = maskedTargets.Length > i ? maskedTargets[i] : "**********";
					if (!maskedValue.StartsWith("\"") || !maskedValue.EndsWith("\""))
					{
						maskedValue = "\"" + maskedValue + "\"";
					}

					maskedValues.Add(maskedValue);
				}

				argumentsBuilder.AddWithValue("/target", string.Join(";", values), maskedValue: string.Join(";", maskedValues));
			}

			AddProperties(context, argumentsBuilder);

			// The console logger is switched off because output reaches the build log through the
			// custom logger added below.
			argumentsBuilder.Add("/noconsolelogger");

			Version loggerVersion = GetLoggerVersion();
			// The logger assembly must sit next to this plug-in's assembly and be named by major
			// and minor digits, so 4.0 gives "...MSBuild.v40.dll".
			string logger = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSBuildAction)).Location), $"Continua.Modules.Builds.MSBuild.v{loggerVersion.Major}{loggerVersion.Minor}.dll");

			// The /maxcpucount switch is only passed for logger versions 3.5 and above. Version
			// 2.0 fails the outer check and 3.0 fails the inner one. Null or zero leaves MSBuild's
			// default in place.
			if (MaxCPUCount != null && MaxCPUCount > 0 && loggerVersion.Major > 2)
			{
				if (loggerVersion.Major > 3 || loggerVersion.Minor > 0)
				{
					argumentsBuilder.AddWithValue("/maxcpucount", MaxCPUCount.ToString());
				}
			}

			// The /nodeReuse switch follows the same 3.5-or-later rule as /maxcpucount. The value
			// is inverted because the option is a "disable" flag.
			if(loggerVersion.Major > 2)
			{
				if(loggerVersion.Major > 3 || loggerVersion.Minor > 0)
				{
					argumentsBuilder.AddWithValue("/nodeReuse", (!DisableNodeReuse).ToString());
				}
			}

			// Version 2.0 has no parallel logging, so it takes the serial logger class from the
			// same versioned assembly.
			string loggerClass = loggerVersion.Major == 2 ? "SerialLogger" : "ParallelLogger";
			argumentsBuilder.AddWithValue("/logger", string.Format("{0},\"{1}\"", loggerClass, logger));

			//add the null logger if quiet selected
			if (Verbosity == MSBuildVerbosity.Quiet)
			{
				// For Quiet verbosity, a second NullLogger from the same assembly is added next to
				// the main logger.
				argumentsBuilder.AddWithValue("/logger", string.Format("NullLogger,\"{0}\"", logger));	
			}

			MaskedString expandedToolsVersion = context.ExpandStringWithMask(ToolsVersion, "Tools Version");
			if (!string.IsNullOrEmpty(expandedToolsVersion.Value))
			{
				argumentsBuilder.AddWithValue("/toolsversion", expandedToolsVersion.Value, maskedValue: expandedToolsVersion.MaskedValue);
			}

			MaskedString expandedExtraParams = context.ExpandStringWithMask(ExtraParams, "Extra Parameters");
			if (!string.IsNullOrEmpty(expandedExtraParams.Value))
			{
				argumentsBuilder.Add(expandedExtraParams.Value, maskedValue: expandedExtraParams.MaskedValue);
			}

			string projectPath = context.AnchorPathToWorkspace(context.ExpandSafeString(ProjectFile, "Project File or Folder"));

			// For a folder, no project argument is passed and MSBuild searches the working
			// directory, which is the same folder returned by GetWorkingDirectory. A missing path
			// makes GetAttributes throw.
			if (!File.GetAttributes(projectPath).HasFlag(FileAttributes.Directory))
			{
				argumentsBuilder.Add(projectPath, quote: QuoteType.Quoted);
			}

			return argumentsBuilder;
		}

		/// <summary>
		/// Adds the properties.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="args">The arguments.</param>
		private void AddProperties(IBuildSteppingContext context, ProcessArguments args)
		{
			bool hasOutpath = false;
			bool hasConfiguration = false;
			bool hasPlatform = false;

			string[] nodePropertiesList = Properties;
			if (nodePropertiesList == null || nodePropertiesList.Length == 0)
			{
				nodePropertiesList = new string[0];
			}

			foreach (string node_properties in nodePropertiesList)
			{
				//split the properties based on \r\n
				string[] properties = node_properties.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

				//expand the properties
				foreach (MaskedString property in context.ExpandStringsWithMask(properties, "Properties"))
				{
					string propertyVal = property.Value;
					string maskedProperty = property.MaskedValue;

					//split the property as name and value
					string propertyName = propertyVal.SplitOnFirstMatch("=", out string propertyValue);

					// A line with no '=' or with an empty value is reported as an error and
					// skipped; the build still continues.
					if (string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrEmpty(propertyValue))
					{
						context.SendLogMessage(new Message(MessageStatusType.Error, $"Unable to add property '{maskedProperty}'. Invalid format.", true), false);
					}
					else
					{
						//trim the name and value
						propertyName = propertyName.Trim();
						propertyValue = propertyValue.Trim();
						maskedProperty = maskedProperty.Trim();

						// Null means "log the user's masked line as it is"; any other value
						// rebuilds the logged form as name=value.
						string maskedPropertyValue = null;

						// A dedicated Output Path, Configuration or Platform field overrides the
						// value typed in a matching line, and it marks that property as supplied
						// so it is not added again below.
						if (propertyName.Equals("outputpath", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(OutputPath))
						{
							MaskedString outputPath = context.ExpandStringWithMask(OutputPath, "Output Path");
							propertyValue = outputPath.Value;
							maskedPropertyValue = outputPath.MaskedValue;
							hasOutpath = true;
						}

						if (propertyName.Equals("configuration", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(Configuration))
						{
							MaskedString expandedConfiguration = context.ExpandStringWithMask(Configuration, "Configuration");

							propertyValue = expandedConfiguration.Value;
							maskedPropertyValue = expandedConfiguration.MaskedValue;
							hasConfiguration = true;
						}

						if (propertyName.Equals("platform", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(PlatformProperty))
						{
							MaskedString expandedPlatformProperty = context.ExpandStringWithMask(PlatformProperty, nameof(PlatformProperty));
							propertyValue = expandedPlatformProperty.Value;
							maskedPropertyValue = expandedPlatformProperty.MaskedValue;
							hasPlatform = true;
						}

						AddPropertyArgument(args, propertyName, propertyValue, maskedPropertyValue, maskedProperty);
					}
				}
			}

			// Fields not overridden through the Properties list are appended only here. This
			// happens whether or not Properties is empty.
			if (!hasOutpath && !string.IsNullOrEmpty(OutputPath))
			{
				MaskedString expandedOutputPath = context.ExpandStringWithMask(OutputPath, "Output Path");
				AddPropertyArgument(args, "outputpath", expandedOutputPath.Value, expandedOutputPath.MaskedValue);
			}

			if (!hasConfiguration && !string.IsNullOrEmpty(Configuration))
			{
				MaskedString expandedConfiguration = context.ExpandStringWithMask(Configuration, nameof(Configuration));
				AddPropertyArgument(args, "configuration", expandedConfiguration.Value, expandedConfiguration.MaskedValue);
			}

			if (!hasPlatform && !string.IsNullOrEmpty(PlatformProperty))
			{
				MaskedString expandedPlatformProperty = context.ExpandStringWithMask(PlatformProperty, nameof(PlatformProperty));
				AddPropertyArgument(args, "platform", expandedPlatformProperty.Value, expandedPlatformProperty.MaskedValue);
			}
		}

		/// <summary>
		/// Adds the property argument.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="propertyValue">The property value.</param>
		/// <param name="maskedPropertyValue">The masked property value.</param>
		/// <param name="maskedProperty">The masked property.</param>
		static private void AddPropertyArgument(ProcessArguments args, string propertyName, string propertyValue, string maskedPropertyValue, string maskedProperty = "")
		{
			string lowerCaseProperty = propertyName.ToLower();
			// Any property whose name contains "password" or "apikey", in any case, is logged as
			// asterisks whatever the expansion masking gives.
			if (lowerCaseProperty.Contains("password") || lowerCaseProperty.Contains("apikey")) 
			{
				maskedPropertyValue = "**********";
			}

			// The real value is always passed to MSBuild; only the logged form is replaced.
			var propertyReplacement = maskedPropertyValue == null ? maskedProperty : $"{propertyName}={QuoteMSBuildProperty(maskedPropertyValue)}"; 
			var propertySpecification = $"{propertyName}={QuoteMSBuildProperty(propertyValue)}";
			args.AddWithValue("/P", propertySpecification, maskedValue: propertyReplacement);
		}

		/// <summary>
		/// Gets the action's property collector pattern.
		/// </summary>
		/// <value>The property collector pattern.</value>
		public override string PropertyCollectorPattern => @"^msbuild(?:\.|$)";

		/// <summary>
		/// Gets the version of the logger component required to support the current version of MSBuild in use.
		/// </summary>
		/// <returns>Version.</returns>
		private Version GetLoggerVersion()
		{
			// The second dot is unescaped, so any character may separate major and minor; only the
			// first two numeric groups after "MSBuild." are read, so "MSBuild.18" does not match
			// and falls back to 4.0.
			var regex = new Regex(@"MSBuild\.(\d+).(\d+)");

			var match = regex.Match(PropertyNamespace);
			if(match.Success)
			{
				// TryParse overwrites this with 0 on failure, so the seed value has no effect; the
				// regex only captures digits, so parsing fails only on overflow.
				int major = 4;
				int.TryParse(match.Groups[1].Value, out major);

				int minor = 0;
				int.TryParse(match.Groups[2].Value, out minor);

				// Every MSBuild from 4.0 upward shares the v40 logger assembly, so majors above 4
				// are capped. For example, "MSBuild.17.0" gives major 17, which becomes 4, and the
				// result is 4.0.
				major = Math.Min(4, major);

				return new Version(major, minor);
			}

			// If no version can be read from the namespace, such as for "Custom", the v40 logger
			// and the parallel options are used.
			return new Version(4, 0);
		}

        public override IEnumerable<string> GetAgentRequirements()
        {
            string usingProperty = PropertyNamespace;

            if (string.IsNullOrWhiteSpace(usingProperty))
            {
                // The last default collector, the newest MSBuild, is required when no namespace is
                // chosen.
                PropertyCollectorDefinition defaultMSBuildDefintion = GetDefaultCollectors().LastOrDefault();

                if (defaultMSBuildDefintion == null)
                {
                    return new[] { $"'Using property is empty for action with name {SafeExpandedName()}'" };
                }

                usingProperty = defaultMSBuildDefintion.Namespace;
            }

            // A "Custom" namespace has no collector-published path, so the agent needs no
            // requirement.
            if (string.Equals("Custom", usingProperty))
            {
                return new string[0];
            }

            // The requirement is the same property name GetExecutablePath expands, so the agent is
            // only picked if it provides that executable folder.
            return new[] { $"{usingProperty}.{GetPlatformPropertyString("Path")}" };
        }

        /// <summary>
        /// Surround the given value with quotes. Be sure that the returned value can be used as a value in a MSBuild property.
        /// </summary>
        /// <param name="value">The value that needs to be quoted.</param>
        /// <returns>The quoted value.</returns>
        private static string QuoteMSBuildProperty(string value)
		{
			// Surrounding quotes already present are removed first so that the value is not quoted
			// twice.
			if (value.StartsWith("\"") && value.EndsWith("\""))
			{
				value = value.Substring(1, value.Length - 2);
			}

			// A single trailing backslash would escape the closing quote, so it is doubled. For
			// example, C:\out\ becomes "C:\out\\". An existing double backslash is left alone.
			if (value.EndsWith(@"\") && !value.EndsWith(@"\\"))
			{
				//This is a windows path which ends in a backslash.
				// This causes an error with msbuild, so account for this.
				value = $@"{value}\";
			}

			value = $"\"{value}\"";

			return value;
		}

		/// <summary>
		/// Returns the default property collector definition(s) for this action.
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			// These GUIDs identify the collectors and must not change once saved. Order matters
			// because GetAgentRequirements takes the last entry as the default.
			return new List<PropertyCollectorDefinition>
			{
				new PropertyCollectorDefinition(new Guid("178D7717-1D27-47A1-93AC-4CA337C748BA"), "MSBuild.2.0", "Default collector for MSBuild 2.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild20 }),
				new PropertyCollectorDefinition(new Guid("10746BC7-7D1E-4BF1-B6F4-7FE839E628C7"), "MSBuild.3.5", "Default collector for MSBuild 3.5", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild35 }),
				new PropertyCollectorDefinition(new Guid("858AA672-4236-4E11-AA13-221ABE952785"), "MSBuild.4.0", "Default collector for MSBuild 4.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild40 }),
				new PropertyCollectorDefinition(new Guid("D862DA56-5FE8-45CB-A607-E161D6552296"), "MSBuild.12.0", "Default collector for MSBuild 12.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild12 }),
				new PropertyCollectorDefinition(new Guid("A2C9EAA3-AC42-4366-A13D-28EC2ED2EEDF"), "MSBuild.14.0", "Default collector for MSBuild 14.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild14 }),
				new PropertyCollectorDefinition(new Guid("6C9B40CE-2924-4FCC-980E-2ECBA5015902"), "MSBuild.15.0", "Default collector for MSBuild 15.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild15 }),
				new PropertyCollectorDefinition(new Guid("CB02735B-071E-4410-9319-C7F2BBB56BF6"), "MSBuild.16.0", "Default collector for MSBuild 16.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild16 }),
				new PropertyCollectorDefinition(new Guid("1CDCC6B4-E7A3-439B-BBEE-CE578C928FE7"), "MSBuild.17.0", "Default collector for MSBuild 17.0", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild17 }),
				new PropertyCollectorDefinition(new Guid("27A6FA23-F64D-409D-9516-395B984AF543"), "MSBuild.18", "Default collector for MSBuild 18", new MSBuildPlugIn { Version = MSBuildVersion.MSBuild18 }),
			};
		}

		/// <summary>
		/// Validates this instance. By default it will validate any required properties and dependencies.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public override bool Validate(IExpansionContext context)
		{
			// Blank fields are allowed because both have meaningful fallbacks: the workspace
			// folder and MSBuild's own output path.
			if (!string.IsNullOrWhiteSpace(ProjectFile))
			{
				ExpressionUtils.ValidateExpressionPathField(ProjectFile, "Project File or Folder", false, true);
			}

			if (!string.IsNullOrWhiteSpace(OutputPath))
			{
				ExpressionUtils.ValidateExpressionPathField(OutputPath, "Output Path", false, true);
			}

			return base.Validate(context);
		}
	}
}

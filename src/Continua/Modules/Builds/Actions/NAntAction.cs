using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;
using System.Xml.XPath;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Action to start a NAnt build.
	/// </summary>
	[DataContract]
	[PlugIn("Build Runners", "NAnt", DefaultInstanceName = "NAnt [${BuildFile}]"
		, HelpUrlKey = "NAntActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("NAnt", 1)]
	[PlugInGroupOrder("Properties",2)]
	[PlugInGroupOrder("Options",3)]
	[PlugInGroupOrder("Environment",4)]
	public class NAntAction : BuildExecuteAction, IRequireable
	{
		/// <summary>
		/// Defualt constructor.
		/// </summary>
		public NAntAction()
		{
		}

		/// <summary>
		/// Gets or sets the name of the NAnt build file to use for the build 
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Paths", "Build File", IsRequired = true, Group = "NAnt", Expandable = true
			, Description = "The path and file name of the NAnt build file. [-buildfile]", PlaceHolderText = "$Source.MyRepository$\\buildscripts\\my_ant_script.xml", UseFileSpecs = true, FileSpecs = "xml")]
		public string BuildFile { get; set; }

		/// <summary>
		/// Gets or sets the target framework for the build.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("Behaviour", "Target Framework", Default = "DotNet40"
			, Type = PlugInPropertyType.Selection
			, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
			, Group = "NAnt", Description = "The .NET framework NAnt should use for the build run. [-targetframework]")]
		public NAntTargetFramework TargetFramework { get; set; }

		/// <summary>
		/// Gets or sets the build targets.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Behaviour", "Targets"
			, Type = PlugInPropertyType.Memo, MaxLength = 10 * 1024
			, Group = "NAnt", Expandable = true, Description = "Enter build targets for NAnt to build. Specify one per line.", PlaceHolderText = "compile")]
		public string[] NantTargets { get; set; }

		/// <summary>
		/// Gets or sets verbosity.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Options", "Verbosity", Default = "Normal"
			, Type = PlugInPropertyType.Selection
			, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
			, Group = "Options")]
		public NAntVerbosity Verbosity { get; set; }

		/// <summary>
		/// Gets or sets the amount of indentation to use for the log output.
		/// </summary>
		[DataMember(Order = 5)]
		[PlugInProperty("Options", "Indentation Level", Default = "Default"
			, Type = PlugInPropertyType.Selection
			, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
			, Group = "Options")]
		public NAntLogIndentationLevel LogIndentationLevel { get; set; }


		/// <summary>
		/// Determins if the logo banner should be suppressed.
		/// </summary>
		[DataMember(Order = 6)]
		[PlugInProperty("Options", "Suppress display of logo banner. [-nologo]", Type = PlugInPropertyType.Boolean, Group = "Options")]
		public bool SuppressLogoBanner { get; set; }

		/// <summary>
		/// Determins if the output should be logged to file.
		/// </summary>
		[DataMember(Order = 7)]
		[PlugInProperty("Options", "Log output to file. [-logfile]", Type = PlugInPropertyType.Boolean, Group = "Options")]
		public bool LogToFile { get; set; }

		/// <summary>
		/// Gets or sets the log file name.
		/// </summary>
		[DataMember(Order = 8)]
		[PlugInProperty("Options", "Log File", Type = PlugInPropertyType.Text
			, Group = "Options", PlaceHolderText = "$Workspace$\\Output\\NAntLog.txt", Expandable = true)]
		[VisibilityRule("LogToFile", PlugInRuleOperator.EqualTo, "true")]
		public string LogFile { get; set; }

		/// <summary>
		/// Gets or sets the NAnt build properties.
		/// The value will be an array of strings in the format: propertyname=propertyvalue
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Properties", "Properties"
			, Type = PlugInPropertyType.Memo, MaxLength = 10*1024
			, Group = "Properties", Expandable = true, Size = 12, Description = "Properties to pass into NAnt. Specify one per line in the format name=property. [-D]", PlaceHolderText = "property_name=property_value")]
		public string[] Properties { get; set; }

		/// <summary>
		/// Gets the working directory of the ant build file.
		/// </summary>
		/// <param name="context">Current context.</param>
		/// <returns>The working directory.</returns>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			// This expands and anchors the build file the same way GetCommandLine does, so the
			// working directory always matches the folder passed to "-buildfile".
			string buildFile = context.ExpandSafeString(this.BuildFile, "Build File");

			string anchoredBuildFile = context.AnchorPathToWorkspace(buildFile);

			string workingDirectory = string.Empty;

			try
			{
				// Any failure to read the folder from the path is raised as a SteppingException
				// that names the anchored path.
				workingDirectory = Path.GetDirectoryName(anchoredBuildFile);
			}
			catch (Exception ex)
			{
				throw new SteppingException(
					"An error occurred while getting the working directory from the build file '"
						+ anchoredBuildFile + "'. Details: " + ex.Message, ex);
			}

			return workingDirectory;
		}

		/// <summary>
		/// The default collectors for this plugin.
		/// </summary>
		/// <returns>An enumeration of the default collectors.</returns>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			// The default collector looks for NAnt.exe on PATH and then under the Program Files
			// NAnt\bin folders, and stores the result in the "Path" property.
			return new PropertyCollectorDefinition[]{
				new PropertyCollectorDefinition(
					new Guid("{FB2C5CA9-A92B-48C4-9AC2-C86B69592406}"),
					"NAnt.Default",
					"Default property collector for NAnt.",
					new PathFinderPlugIn
					{
						Executable = "NAnt.exe"
						,PropertyName = "Path"
						,SearchPaths = new string[]{"%PATH%", "%PROGRAMFILES%\\Nant\\bin", "%PROGRAMFILES(x86)%\\Nant\\bin"}
					},
					default(PropertyCollectorRunOn),
					null,
					false)
			};
		}

		/// <summary>
		/// Gets the pattern to use when creating new property groups, eg NAnt.
		/// </summary>
		public override string PropertyCollectorPattern
		{
			get
			{
				// This matches property groups named "NAnt" or starting with "NAnt.", such as
				// "NAnt.Default", but not "NAntX".
				return "^NAnt(?:\\.|$)";
			}
		}

		/// <summary>
		/// Gets the command line to run NAnt.
		/// </summary>
		/// <param name="context">Current context.</param>
		/// <returns>The command line.</returns>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// The ":" separator joins a switch to its value, so AddWithValue("-buildfile", path)
			// gives "-buildfile:path".
			ProcessArguments args = new ProcessArguments(":");

			//Add the verbosity argument on the command line.
			if (this.Verbosity != NAntVerbosity.Normal)
				args.Add("-" + Enum.GetName(typeof(NAntVerbosity), this.Verbosity).ToLower());


			// get the build file
			string buildFile = context.ExpandSafeString(this.BuildFile, "Build File");

			string anchoredBuildFile = context.AnchorPathToWorkspace(buildFile);

			args.AddWithValue("-buildfile", anchoredBuildFile, quote: QuoteType.AutoDouble);

			#region Set target framework

			// Special handling is needed for targetframework outright due to pre v0.85 versions not supporting
			// the '-targetframwork' switch. This check is to determine whether the executing version of Nant is 
			// pre v0.85, or 0.85+.

			// For pre v0.85 the switch '-defaultframework' is used.
			// If 0.85+ then use the '-targetframework' switch.
			args.AddWithValue(IsPre085Version(context.ExpandSafeString(
						string.Format("$Agent.{0}.Path$", PropertyNamespace),
						null))
					 ? "-defaultframework"
					 : "-targetframework" // i.e v0.85+
				, GetTargetFrameworkString(TargetFramework));

			#endregion

			#region Configure Logging options

			// When log-to-file is set but the expanded path is empty, the step still runs. It only
			// warns and leaves out "-logfile".
			if (LogToFile == true)	// Output to log file
			{
				// A null LogFile becomes empty so that Trim and the expansion always get a string.
				string logPath = (LogFile ?? string.Empty).Trim();

				MaskedString maskedLogPath = context.ExpandStringWithMask(logPath, "Log output to file");

				if (!string.IsNullOrEmpty(maskedLogPath.Value))
				{
					args.AddWithValue("-logfile", maskedLogPath.Value, quote: QuoteType.AutoDouble, maskedValue: maskedLogPath.MaskedValue);
				}
				else
				{
					context.SendLogMessage(new Continua.Stepping.Common
						.Message(MessageStatusType.Warning
						, "Cannot log to file. No file specified.", true));
				}
			}


			#endregion

			#region Other Options

			if (SuppressLogoBanner == true)
				args.Add("-nologo");

			// Default adds nothing. Any other level is passed as its numeric enum value, for
			// example "-indent:2" when that member's value is 2.
			if (this.LogIndentationLevel != NAntLogIndentationLevel.Default)
				args.AddWithValue("-indent", ((int)this.LogIndentationLevel).ToString());

			#endregion

			#region Set properties

			// Properties are added after the options and before the targets, so every -D switch
			// comes ahead of the target names on the command line.
			args = ProcessProperties(context, args);

			#endregion

			#region Set NAnt build targets

			foreach (MaskedString target in context.ExpandStringsWithMask(NantTargets, "Targets"))
			{
				string quotedTarget = target.Value;
				// A target is wrapped in double quotes unless it already starts and ends with one,
				// so "compile" is passed as "\"compile\"" and never gets a second pair of quotes.
				if (!(quotedTarget.StartsWith("\"") && quotedTarget.EndsWith("\"")))
					quotedTarget = string.Format("\"{0}\"", quotedTarget); // add quotes

				// The masked target is quoted on its own, because its value can differ from the
				// real one and may already carry quotes when the real value does not.
				string quotedMaskedTarget = target.MaskedValue;
				if (!(quotedMaskedTarget.StartsWith("\"") && quotedMaskedTarget.EndsWith("\"")))
					quotedMaskedTarget = string.Format("\"{0}\"", quotedMaskedTarget); // add quotes

				args.Add(quotedTarget, maskedValue: quotedMaskedTarget);
			}

			#endregion

			return args;
		}

		/// <summary>
		///		Checks the provided domain specific expression for compilation.
		/// </summary>
		/// <param name="context">Current expression context.</param>
		/// <returns>True if the validation passes.</returns>
		public override bool Validate(IExpansionContext context)
		{
			// validate build file
			if (string.IsNullOrWhiteSpace(this.BuildFile))
				throw new ValidationException("Build File is required");

			// Existence checks are turned off, because the path may contain expressions that only
			// resolve on the agent.
			ExpressionUtils.ValidateExpressionPathField(this.BuildFile, "Build File");

			if (this.LogToFile)
			{
				// An empty log file passes validation here. The command line then just warns and
				// leaves out "-logfile".
				if (!string.IsNullOrWhiteSpace(this.LogFile))
				{
					ExpressionUtils.ValidateExpressionPathField(this.LogFile, "Log File");

				}
			}

			// The base validation runs only after this action's own checks pass, since those
			// checks throw first.
			return base.Validate(context);
		}

		/// <summary>
		/// Determines if the NAnt Version is Pre 0.85 using nantpath to examine the exe version info. NAnt version numbering signifies releases of the form: 
		/// <a>0.<b>85</b>.<c>1637</c></a>. If <b>85</b> is less then this is considered pre 0.85 version.
		/// </summary>
		/// <param name="nantPath">The path to the <a>bin\Nant.exe</a> file.</param>
		/// <returns>True if nantPath points to an existing file <b>and</b> the file has a <c>major version</c> of 0 <b>and</b> a <c>minor version</c> less than 85,
		/// otherwise false.</returns>
		protected virtual bool IsPre085Version(string nantPath)
		{
			// If the path is missing or does not exist, this returns false, so the 0.85+ switch is
			// used when the tool's version cannot be read.
			if(File.Exists(nantPath))
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(nantPath);
				// A pre-0.85 version needs major 0 and minor below 85. So 0.84.x returns true,
				// while 0.85.x and 1.0 return false.
				return (info.FileMajorPart == 0 && info.FileMinorPart < 85);
			}

			return false;
		}

		/// <summary>
		/// Converts the target framework into a string able to be passed to NAnt.
		/// </summary>
		/// <param name="nantTargetFramework">The target framework.</param>
		/// <returns>The string.</returns>
		private static string GetTargetFrameworkString(NAntTargetFramework nantTargetFramework)
		{
			// These strings are the framework names NAnt expects. Any enum value not listed
			// throws, so a new NAntTargetFramework member needs a case added here.
			switch (nantTargetFramework)
			{
				case NAntTargetFramework.DotNet10:
					return "net-1.0";
				case NAntTargetFramework.DotNet11:
					return "net-1.1";
				case NAntTargetFramework.DotNet20:
					return "net-2.0";
				case NAntTargetFramework.DotNet30:
					return "net-3.0";
				case NAntTargetFramework.DotNet35:
					return "net-3.5";
				case NAntTargetFramework.DotNet40:
					return "net-4.0";
				default:
					throw new NotSupportedException(string.Format("The framework version '{0}' is not supported.", nantTargetFramework));
			}
		}

		private static string FormatPropertyArgument(string name, string value)
		{
			// A value with a space is wrapped in double quotes unless it already starts and ends with one.
			string argument = string.Format("-D:{0}={1}", name, value);
			if (value.Contains(" ") && !(value.StartsWith("\"") && value.EndsWith("\"")))
				argument = string.Format("\"{0}\"", argument);
			return argument;
		}

		private ProcessArguments ProcessProperties(IBuildSteppingContext context, ProcessArguments arguments)
		{
			foreach (MaskedString property in context.ExpandStringsWithMask(this.Properties, "Properties"))
			{
				//add the property as the NAnt -D:projectName=Untitled parameter
				string propName, propValue, propMaskedValue;

				propName = propValue = propMaskedValue = string.Empty;

				// Blank lines are skipped silently. A line without '=' gets a warning and is left
				// off the command line, so a bad property never stops the step.
				if (!string.IsNullOrWhiteSpace(property.Value))
				{
					if (property.Value.Contains("="))
					{
						propName = property.Value.Split('=')[0].Trim(); // split out property name
						// Everything after the first '=' is the value, so "a=b=c" gives name "a"
						// and value "b=c". The name is only the text before the first '=', which
						// is why Split is used for it.
						propValue = property.Value.Substring(property.Value.IndexOf('=') + 1).Trim(); // split out property value
						// The masked value is cut at its own first '=', on the assumption that
						// masking leaves the name part and its '=' unchanged.
						propMaskedValue = property.MaskedValue.Substring(property.MaskedValue.IndexOf('=') + 1).Trim(); // split out masked property value

						// This builds the pair "-D:name=value", for example
						// "-D:projectName=Untitled". The masked form shows the same name with the
						// masked value, so masked text never appears in the logged command line.
						MaskedString propString = new MaskedString(FormatPropertyArgument(propName, propValue)
							, FormatPropertyArgument(propName, propMaskedValue));

						arguments.Add(propString.Value, maskedValue: propString.MaskedValue);
					}
					else
					{
						context.SendLogMessage(new Message(MessageStatusType.Warning, string.Format("Unable to add property '{0}'. Invalid format.", property.MaskedValue), true));
					}
				}
			}

			return arguments;
		}
	}
}

/*
 * Builds the command line and working directory for running a NAnt build file as a build step. The
 * expanded and anchored build file path supplies both the -buildfile option and the working
 * directory, which is the file's folder. GetCommandLine maps the other settings to NAnt switches
 * in a fixed order: verbosity, build file, framework, log file, logo, indentation, -D properties
 * and, last, quoted targets. The name of the framework option depends on the file version of the
 * executable named by an agent property ending in .Path. GetDefaultCollectors declares a collector
 * that searches for NAnt.exe when the agent starts and stores the result as a Path property.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Common.Stepping;
using Continua.Extensibility.PlugIn;
using Continua.Properties;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Logging;
using Continua.Startup.Agent;
using Continua.Stepping;
using Continua.Stepping.Actions;

namespace Continua.Modules.Builds.Stepping.Actions
{
  /// <summary>
  /// An action that executes a NAnt build.
  /// </summary>
  [DataContract]
  [PlugIn("Build Runners",
    "NAnt",
    DefaultInstanceName = "NAnt [${BuildFile}]",
    HelpUrlKey = "NAntActionHelp",
    HelpUrlResource = "Continua.Modules.Builds.Resources")]
  [PlugInGroupOrder("NAnt", 1)]
  [PlugInGroupOrder("Environment", 4)]
  [PlugInGroupOrder("Properties", 3)]
  [PlugInGroupOrder("Logging", 2)]
  public class NAntAction : BuildExecuteAction, IRemote, IRequireable
  {
    #region Constructors
    public NAntAction()
    {
    }
    #endregion

    #region Properties
    [DataMember(Order = 1)]
    [PlugInProperty("Paths", 
                    "Build File", 
                    Group = "NAnt", 
                    IsRequired = true, 
                    Expandable = true,
                    Description = @"The path and file name of the NAnt build file.",
                    PlaceHolderText = @"$Source.MyRepository$\buildscripts\my_ant_script.xml")]
    public string BuildFile { get; set; }

    [DataMember(Order = 2)]
    [PlugInProperty("Behaviour",
                    "Target Framework",
                    Group = "NAnt",
                    Default = "DotNet40",
                    Type = PlugInPropertyType.Dropdown,
                    ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
                    Description = "The .NET framework NAnt should use for the build run.")]
    public NAntTargetFramework TargetFramework { get; set; }

    [DataMember(Order = 3)]
    [PlugInProperty("Behaviour",
                    "Targets",
                    Group = "NAnt",
                    Type = PlugInPropertyType.Multiline,
                    MaxLength = 1024 * 10,
                    Expandable = true,
                    Description = "Enter build targets for NAnt to build. Specify one per line.",
                    PlaceHolderText = "compile")]
    public string[] NantTargets { get; set; }

    [DataMember(Order = 4)]
    [PlugInProperty("Logging",
                    "Verbosity",
                    Group = "Logging",
                    Default = "Normal",
                    Type = PlugInPropertyType.Dropdown,
                    ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
                    )]
    public NAntVerbosity Verbosity { get; set; }

    [PlugInProperty("Logging",
                    "Indentation Level",
                    Group = "Logging",
                    Default = "Default",
                    Type = PlugInPropertyType.Dropdown,
                    ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
                    )]
    [DataMember(Order = 5)]
    public NAntLogIndentationLevel LogIndentationLevel { get; set; }

    [DataMember(Order = 6)]
    [PlugInProperty("Logging",
                    "Suppress display of logo banner",
                    Group = "Logging",
                    Type=PlugInPropertyType.Boolean)]
    public bool SuppressLogoBanner { get; set; }

    [PlugInProperty("Logging",
                    "Log output to file",
                    Group = "Logging",
                    Type = PlugInPropertyType.Boolean)]
    [DataMember(Order = 7)]
    public bool LogToFile { get; set; }

    [DataMember(Order = 8)]
    [PlugInProperty("Logging",
                    "Log File",
                    Group = "Logging",
                    Type = PlugInPropertyType.String,
                    PlaceHolderText = @"$Workspace$\Output\NAntLog.txt",
                    Expandable = true)]
    [VisibilityRule("LogToFile", PlugInRuleOperator.Equal, "true")]
    public string LogFile { get; set; }

    [PlugInProperty("Properties",
                    "Properties",
                    Group = "Properties",
                    Type = PlugInPropertyType.Multiline,
                    MaxLength = 1024 * 10,
                    Expandable = true,
                    FullWidth = true,
                    Size = 12,
                    Description = "Properties to pass into NAnt. Specify one per line in the format name=property.",
                    PlaceHolderText = "property_name=property_value"
                    )]
    [DataMember(Order = 9)]
    public string[] Properties { get; set; }

    [DataMember(Order = 10)]
    [PlugInProperty("Environment",
                    "Environment Variables",
                    Group = "Environment",
                    Type = PlugInPropertyType.Multiline,
                    Description = "Specify 1 name & value pair per line",
                    PlaceHolderText = @"variable_name=variable_value",
                    Expandable = true,
                    MaxLength = 1024 * 10,
                    Size = 12,
                    FullWidth = true)]
    public string[] EnvironmentVariables { get; set; }
    
    #endregion

    #region Overridden Methods

    /// <summary>
    /// Lines are passed to the base class unchanged; no name=value parsing happens here.
    /// </summary>
    protected override string[] GetEnvironmentVars()
    {
      return EnvironmentVariables;
    }

    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      // Expanded with the same false flag that GetCommandLine uses for the build file, so both
      // resolve the path the same way.
      string buildFile = context.ExpandQueries(BuildFile, false);

      // Make absolute, if relative path is given
      string workingDirectory = context.AnchorPathToWorkspace(buildFile);

      // Use the directory of the build file as nant working directory
      string wd = "";
      try
      {
        // For C:\src\build.xml this gives C:\src. GetDirectoryName can throw on a malformed path,
        // and the exception is wrapped as a SteppingException that names the build file path.
        wd = System.IO.Path.GetDirectoryName(workingDirectory);
      }
      catch (System.Exception ex)
      {
        throw new SteppingException(string.Format("An error occurred while getting the working directory from the build file '{0}'. Details: {1}", workingDirectory, ex.Message), ex);
      }
      return wd;
    }

    public override System.Collections.Generic.IEnumerable<Continua.Properties.PropertyCollector> GetDefaultCollectors()
    {
      // Declares a single collector with a fixed Guid. It looks for NAnt.exe on PATH and in the
      // NAnt\bin folders under both Program Files locations, and stores what it finds under the
      // property name Path when the agent starts.
      return new[]
               {
                 new PropertyCollector(
                   new System.Guid(0xfb2c5ca9, 0xa92b, 0x48c4, 0x9a, 0xc2, 0xc8, 0x6b, 0x69, 0x59, 0x24, 0x06),
                   "NAnt.Default",
                   "Default property collector for NAnt.",
                   new Continua.Properties.PlugIns.PathFinderPlugIn
                     {
                       Executable = "NAnt.exe",
                       PropertyName = "Path",
                        SearchPaths = new[] {
                            "%PATH%",
                            "%PROGRAMFILES%\\Nant\\bin", @"%PROGRAMFILES(x86)%\Nant\bin"
                        }
                     },
                   PropertyCollectorRunOn.AgentStart)
               };
    }

    public override string PropertyCollectorPattern
    {
      // The regular expression is anchored at the start, so it matches any name beginning with
      // NAnt, including NAnt.Default above.
      get { return "^NAnt.*"; }
    }

    protected override Continua.Shared.ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      var arguments = new ProcessArguments(":");  // Use : as value delimiter because = confuses things

      // Verbosity
      if (Verbosity != NAntVerbosity.Normal)
      {
        // Normal adds nothing; any other value becomes its enum member name in lower case, so a
        // member named Debug would yield -debug.
        arguments.Add("-" + System.Enum.GetName(typeof(NAntVerbosity), Verbosity).ToLower(), false);
      }

      // Build file
      var buildFile = context.AnchorPathToWorkspace(context.ExpandQueries(BuildFile, false));

      // ForceQuote keeps a path that contains spaces as a single value.
      arguments.AddWithValue("-buildfile", buildFile, QuoteType.ForceQuote);

      // Targeted framework
      // Option is called 'defaultframework' in pre 0.85 NAnt
      NAntTargetFramework framework = TargetFramework;
      // If this does not resolve to an existing file, IsPre085Version returns false and
      // -targetframework is used.
      string nantPath = context.ExpandQueries("$Agent." + this.PropertyNamespace + ".Path$", false);
      var isPre085 = this.IsPre085Version(nantPath);
      // The value comes from GetTargetFrameworkString; for example, DotNet35 gives net-3.5 under
      // whichever option name the version check picks.
      arguments.AddWithValue(isPre085 ? "-defaultframework" : "-targetframework",
                             GetTargetFrameworkString(framework), QuoteType.NoQuoting, false);

      // Log to a file
      string logFileValue;
      if (LogToFile)
      {
        // A null LogFile is treated as empty. Trimming happens before expansion, so whitespace
        // produced by expansion is kept.
        logFileValue = (LogFile ?? string.Empty).Trim();
        logFileValue = context.ExpandQueries(logFileValue, false);
        // An empty value after expansion skips -logfile and only logs a warning, so the build
        // still runs.
        if (!string.IsNullOrEmpty(logFileValue))
        {
          arguments.AddWithValue("-logfile", logFileValue, QuoteType.ForceQuote);
        }
        else
        {
          context.SendLogMessage(
            new Message(MessageStatusType.Warning,
              "Cannot log to file. No file specified."));
        }
      }

      // Suppress logo banner
      if (SuppressLogoBanner)
      {
        arguments.Add("-nologo");
      }

      // Indentation level
      if (LogIndentationLevel != NAntLogIndentationLevel.Default)
      {
        // Default adds nothing; any other level passes its numeric enum value as the -indent
        // value.
        arguments.AddWithValue("-indent",
                               ((int)LogIndentationLevel).ToString(),
                               QuoteType.NoQuoting);
      }

      // Properties
      arguments = ProcessProperties(context, arguments);

      // Custom targets
      string[] expandedTargets = context.ExpandQueries(NantTargets, true);
      // Targets are expanded with true, unlike properties. A target already wrapped in quotes is
      // added as is; any other target is wrapped, so compile becomes "compile".
      foreach (var target in expandedTargets)
      {
        // Target elements have to be encapsulated between quotes
        if (target.StartsWith("\"") && target.EndsWith("\""))
        {
          arguments.Add(target);
        }
        else
        {
          arguments.Add(string.Format("\"{0}\"", target));
        }
      }

      return arguments;
    }

    protected virtual bool IsPre085Version(string nantPath)
    {
      // A missing file returns false, which selects the newer -targetframework option. Only major
      // version 0 with a minor version below 85 counts, so 0.84 gives true while 0.85 and 1.0 give
      // false.
      if (File.Exists(nantPath))
      {
        FileVersionInfo exeInfo = FileVersionInfo.GetVersionInfo(nantPath);
        
        return exeInfo.FileMajorPart == 0 && exeInfo.FileMinorPart < 85;
      }
      return false;
    }

    #endregion
    #region Private methods

    private static string GetTargetFrameworkString(NAntTargetFramework nantTargetFramework)
    {
      // Maps each supported enum value to a net-x.y framework name; any other value throws rather
      // than passing an unknown name to NAnt.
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
          throw new System.NotSupportedException(string.Format("The framework version '{0}' is not supported.", nantTargetFramework));
      }
    }

    private ProcessArguments ProcessProperties(IBuildSteppingContext context, ProcessArguments arguments)
    {
      // Expanded with the false flag, unlike the targets.
      string[] expandedProperties = context.ExpandQueries(Properties, false);
      foreach (string property in expandedProperties)
      {
        // Blank lines are skipped silently, while a non-blank line without '=' only produces a
        // warning and is left out.
        if (!string.IsNullOrWhiteSpace(property))
        {
          if (property.Contains("="))
          {
            // The key is the text before the first '=' and the value is everything after it, both
            // trimmed, so ' a = b=c ' gives key a and value b=c, added as -D:a=b=c.
            string key = property.Split('=')[0].Trim();
            string value = property.Substring(property.IndexOf('=') + 1).Trim();
            arguments.Add(string.Format("-D:{0}={1}", key, value));
          }
          else
          {
            context.SendLogMessage(new Message(MessageStatusType.Warning,
                                               string.Format("Unable to add property '{0}'. Invalid format.", property)));
          }
        }
      }
      // Returns the same instance it was given, after appending one -D entry per valid line.
      return arguments;
    }

    #endregion


  }
}

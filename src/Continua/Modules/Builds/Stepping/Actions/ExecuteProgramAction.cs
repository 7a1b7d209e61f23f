/*
 * Builds the launch settings for a step that runs an arbitrary program on the Agent and turns the
 * program's exit code into a step result. The plug-in attributes describe the serialized
 * properties for the editor. The overridden ExecuteAction hooks turn those properties into an
 * executable path, a working directory, an argument list and environment lines, expanding queries
 * and anchoring paths to the workspace. OnBeforeExecute copies the wait and logging choices into
 * the base-class WaitForCompletion and LogOutput. OnInterpretResult decides success from the exit
 * code, and OnSuccess or OnFailure report the program's file name.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Continua.Common.Stepping;
using Continua.Extensibility.PlugIn;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Logging;
using Continua.Stepping.Actions;

namespace Continua.Modules.Builds.Stepping.Actions
{
  /// <summary>
  /// A plug-in step whose default instance name embeds the configured ExecutablePath; the editor
  /// shows the Arguments group before the Environment group.
  /// </summary>
  [DataContract]
  [PlugIn("Generic",
     "Execute Program",
     DefaultInstanceName = "Execute Program [${ExecutablePath}]",
     HelpUrlKey = "ExecuteProgramActionHelp",
     HelpUrlResource = "Continua.Modules.Builds.Resources")]
  [PlugInGroupOrder("Arguments", 1)]
  [PlugInGroupOrder("Environment", 2)]
  public class ExecuteProgramAction : ExecuteAction<IBuildSteppingContext>
  {
    #region Constructors

    public ExecuteProgramAction()
    {
      
    }
    #endregion

    #region Properties

    [DataMember(Order=1)]
    [PlugInProperty("Path",
                    "Executable Path",
                    IsRequired = true,
                    Expandable = true,
                    Description = @"The path to the executable on the Agent.",
                    PlaceHolderText = @"C:\bin\myapp.exe"
                    )]
    public string ExecutablePath { get; set; }

    [DataMember(Order = 2)]
    [PlugInProperty("Path",
                    "Working Directory",
                    IsRequired = true,
                    Expandable = true,
                    Description = @"Which directory to execute in.",
                    PlaceHolderText = @"$Workspace$\Output"
                    )]
    public string WorkingDirectory { get; set; }

    /// <summary>
    /// This property has no PlugInProperty attribute, and in this class only OnDeserialized reads
    /// it, copying it into ArgumentsMultiline when that array is null.
    /// </summary>
    [DataMember(Order=3)]
    public string Arguments { get; set; }

    [DataMember(Order=4)]
    [PlugInProperty("Behaviour",
                    "Wait For Completion",
                    Default="true",
                    Type=PlugInPropertyType.Boolean)]
    public bool WaitForProgramCompletion { get; set; }

    /// <summary>
    /// The visibility rule only hides this setting in the editor; a stored value is still kept
    /// while WaitForProgramCompletion is false.
    /// </summary>
    [DataMember(Order=5)]
    [PlugInProperty("Behaviour",
                    "Log Output",
                    Default="true",
                    Type=PlugInPropertyType.Boolean)]
    [VisibilityRule("WaitForProgramCompletion", PlugInRuleOperator.Equal, "true")]
    public bool LogProgramOutput { get; set; }

    /// <summary>
    /// Like LogProgramOutput, a stored true here survives when waiting is off, and
    /// OnInterpretResult then warns instead of checking the code.
    /// </summary>
    [DataMember(Order=6)]
    [PlugInProperty("Behaviour",
                    "Check Program Exit Code",
                    Default="true",
                    Type=PlugInPropertyType.Boolean)]
    [VisibilityRule("WaitForProgramCompletion", PlugInRuleOperator.Equal, "true")]
    public bool CheckExitCode { get; set; }

    /// <summary>
    /// Applied as exitCode &lt;operator&gt; ExpectedExitCode, so LessThan with an expected 10
    /// passes for exit code 3 and fails for 10.
    /// </summary>
    [DataMember(Order=7)]
    [VisibilityRule("CheckExitCode", PlugInRuleOperator.Equal, "true")]
    [VisibilityRule("WaitForProgramCompletion", PlugInRuleOperator.Equal, "true")]
    [PlugInProperty("Behaviour",
                    "Exit Code Must Be",
                    Type = PlugInPropertyType.Dropdown,
                    ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
                    Default="Equal")]
    public ExitCodeEqualityOperator ExitCodeOperator { get; set; }

    [DataMember(Order=8)]
    [VisibilityRule("CheckExitCode", PlugInRuleOperator.Equal, "true")]
    [VisibilityRule("WaitForProgramCompletion", PlugInRuleOperator.Equal, "true")]
    [PlugInProperty("Behaviour",
                    "Exit Code",
                    Type = PlugInPropertyType.Integer,
                    Default = "0"
                    )]
    public int ExpectedExitCode { get; set; }

    /// <summary>
    /// Handed to the base class unchanged by GetEnvironmentVars; no name=value parsing happens in
    /// this class.
    /// </summary>
    [DataMember(Order=9)]
    [PlugInProperty("Environment",
                    "Environment Variables",
                    Group = "Environment",
                    Type = PlugInPropertyType.Multiline,
                    Description = "Specify name=value per line",
                    PlaceHolderText = "variable_name=variable_value",
                    FullWidth=true,
                    Expandable=true,
                    Size=12,
                    MaxLength = (1024*10))]
    public string[] EnvironmentVariables { get; set; }

    [PlugInProperty("Arguments",
                                    "Arguments",
                                    Group = "Arguments",
                                    Type = PlugInPropertyType.Multiline,
                                    Expandable=true,
                                    Description = "Arguments to pass to the executable.",
                                    PlaceHolderText = "/build Stuff.proj",
                                    MaxLength = (1024*10),
                                    Size=12,
                                    FullWidth = true)]
    [DataMember(Order=10)]
    public string[] ArgumentsMultiline { get; set; }

    #endregion

    #region Overridden Methods

    protected override string[] GetEnvironmentVars()
    {
      return EnvironmentVariables;
    }

    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      ProcessArguments args = new ProcessArguments();
      // A null array yields an empty argument list, so the program starts with no arguments.
      if(ArgumentsMultiline != null)
      {
        foreach(string arg in ArgumentsMultiline)
        {
          // Each line is trimmed and then expanded on its own, giving one Add call per line.
          args.Add(context.ExpandQueries(arg.Trim(), true), false);
        }
      }
      return args;
    }

    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      // Queries are expanded before anchoring, so a value such as $Workspace$\Output resolves
      // first and only a still-relative result is anchored.
      string wd = context.ExpandQueries(WorkingDirectory, true);
      // Make absolute, if relative path is given
      string workingDirectory = context.AnchorPathToWorkspace(wd);
      return workingDirectory;
    }

    protected override string GetExecutablePath(IBuildSteppingContext context)
    {
      string executablePath = context.ExpandQueries(ExecutablePath, true);

      // Make absolute, if relative path is given
      executablePath = context.AnchorPathToWorkspace(executablePath);
      return executablePath;
    }
    
    protected override bool OnBeforeExecute(IBuildSteppingContext context)
    {
      // Copies the plug-in settings into the base-class fields and returns true unconditionally.
      WaitForCompletion = WaitForProgramCompletion;
      LogOutput = LogProgramOutput;
      return true;
    }

    protected override void OnFailure(IBuildSteppingContext context, int exitCode)
    {
      // Uses the same expand-and-anchor path as GetExecutablePath but with the false flag, and
      // keeps only the file name, so C:\bin\myapp.exe is reported as 'myapp.exe'; the message
      // status is Inconclusive, not a failure status.
      string fileName = System.IO.Path.GetFileName(context.AnchorPathToWorkspace(context.ExpandQueries(ExecutablePath, false)));
      context.SendLogMessage(
        new Message(MessageStatusType.Inconclusive,
                string.Format("Program '{0}' failed with exit code {1}.", fileName, exitCode)));
    }

    protected override bool OnInterpretResult(IBuildSteppingContext context, int exitCode)
    {
      Log.Write.Debug("Interpreting result. Wait for program completion = {0}, Exit code = {1}, Build failed = {2}, Check exit code = {3}",
        WaitForProgramCompletion, exitCode, context.BuildFailed, CheckExitCode);
      // If the build is already marked failed, the step fails whatever its exit code and settings.
      if(context.BuildFailed)
      {
        return false;
      }
      // With GreaterThanOrEqual and an expected 0, exit code 0 passes and -1 fails.
      if(CheckExitCode && WaitForProgramCompletion)
      {
        Log.Write.Debug("Interpreting result - checking exit code. Exit code operator = {0}, Expected exit code = {1}, Exit code = {2}", ExitCodeOperator, ExpectedExitCode, exitCode);
        switch(ExitCodeOperator)
        {
          case ExitCodeEqualityOperator.Equal:
            return exitCode == ExpectedExitCode;
          case ExitCodeEqualityOperator.NotEqual:
            return exitCode != ExpectedExitCode;
          case ExitCodeEqualityOperator.LessThan:
            return exitCode < ExpectedExitCode;
          case ExitCodeEqualityOperator.LessThanOrEqual:
            return exitCode <= ExpectedExitCode;
          case ExitCodeEqualityOperator.GreaterThan:
            return exitCode > ExpectedExitCode;
          case ExitCodeEqualityOperator.GreaterThanOrEqual:
            return exitCode >= ExpectedExitCode;
          default:
            // Reached only for a value outside the six named operators, such as an undefined
            // numeric enum value.
            throw new NotSupportedException(string.Format("Exit code equality operator '{0}' is not supported.", ExitCodeOperator));
        }
      }
      // Asking for a check without waiting is not rejected here; the step logs a warning and then
      // succeeds.
      if(CheckExitCode && !WaitForProgramCompletion)
      {
        context.SendLogMessage(new Message(MessageStatusType.Warning, "WARNING: To check exit code you must enable Wait For Completion. Action will succeed regardless of exit code."));
      }
      // Reached whenever the exit code is not compared, so any exit code counts as success.
      return true;
    }

    protected override void OnSuccess(IBuildSteppingContext context, int exitCode)
    {
      // Derives the same reported file name as OnFailure.
      string fileName = System.IO.Path.GetFileName(context.AnchorPathToWorkspace(context.ExpandQueries(ExecutablePath, false)));
      context.SendLogMessage(
        new Message(MessageStatusType.Success,
                string.Format("Program '{0}' completed successfully.", fileName)));
    }

    /// <summary>
    /// Called after the object has been deserialized.
    /// </summary>
    public override void OnDeserialized()
    {
      // Fills ArgumentsMultiline only when it is null and Arguments is not, by wrapping the single
      // string as a one-line array; a stored ArgumentsMultiline is never overwritten.
      if (ArgumentsMultiline == null)
      {
        if (Arguments != null)
        {
          ArgumentsMultiline = new[] { Arguments };
        }
      }
    }
    #endregion
  }
}

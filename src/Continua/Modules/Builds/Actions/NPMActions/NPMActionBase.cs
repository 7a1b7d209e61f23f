/*
 * Defines a base build action that runs npm through the Windows command interpreter. It carries
 * serialized options for output logging, verbose mode, the contents of a project `.npmrc` file and
 * the process output encoding. A property collector finds `npm.cmd` on the agent. `GetCommandPath`
 * returns the path the base class resolves, while `GetExecutablePath` returns the ComSpec shell.
 * `OnBeforeExecute` copies `LogStandardOutput` into `LogOutput`, which
 * `AddGlobalCommandLineArguments` later reads to choose `--silent` or `--verbose`. Protected
 * helpers write or delete `.npmrc` in the workspace. Colour output is turned off both by a
 * `--color=false` switch and by a `NO_COLOR` environment variable.
 */
using Continua.API.PlugIns;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.NPMActions
{
    [DataContract]
    public class NPMActionBase : BuildExecuteAction
    {

        #region Properties

        /// <summary>
        /// The DataMember orders 40, 41 and 50 fix where these options sit in the serialized form.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Options", "Log standard output", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool LogStandardOutput { get; set; }

        /// <summary>
        /// This option is shown only while standard output logging is on.
        /// `AddGlobalCommandLineArguments` likewise adds `--verbose` only when `LogOutput` is true.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Options", "Verbose logging [--verbose]", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("LogStandardOutput", PlugInRuleOperator.EqualTo, "true")]
        public bool VerboseLogging { get; set; }

        /// <summary>
        /// Each array element becomes one line of `.npmrc`. Lines that are blank after expansion
        /// are dropped before writing.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("Configuration", "Configuration File Content", Group = "Configuration", Description = "Enter text to write to the NPM configuration file (.npmrc).", Type = PlugInPropertyType.Memo, Size = 12, Expandable = true, PlaceHolderText = "registry=https://registry.npmjs.org/ \n@myco:registry=http://reg.example.com", Default = "")]
        public string[] NpmrcFileContents { get; set; }

        /// <summary>
        /// Overridden here so this action can attach its own selection attributes to the inherited
        /// encoding setting.
        /// </summary>
        [DataMember]
        [PlugInProperty("Process Output", "Encoding Name", Order = 1100, Type = PlugInPropertyType.Selection, Default = "UTF8", UseSmallInputBox = true, Group = "Environment", HoverInformation = "If your output encoding is not listed, select 'Other Code Page' to enter a code page number.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        #endregion

        #region PropertyCollectors

        /// <summary>
        /// The PropertyCollectorPattern is a regular expression which
        /// matches some or none of the property collectors defined in
        /// GetDefaultCollectors. 
        /// This restricts the action to only receive property collector results from
        /// runs of the matched property collectors and not any other
        /// property collectors in the job.
        /// </summary>
        public override string PropertyCollectorPattern => @"^NPM(?:\.|$)";

        /// <summary>
        /// Defines the default property collectors for this action.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // Only one collector is defined. Its name "NPM.Default" matches
            // `PropertyCollectorPattern`, which accepts "NPM" or any name starting "NPM.", but not
            // "NPMX". It searches the listed folders on the agent for `npm.cmd` and stores the
            // result under "Path".
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{7724F7B6-B05A-476B-A205-3282A20AE57F}"),
                    "NPM.Default",
                    "Default property collector for Node Package Manager",
                    new PathFinderPlugIn
                    {
                        Executable = "npm.cmd",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%APPDATA%\\npm", "%PROGRAMFILES%\\nodejs", "%PROGRAMFILES(x86)%\\nodejs", "%PATH%" }
                    }, 
                    runon: PropertyCollectorRunOn.Agent
                )
            };
        }

        #endregion

        /// <summary>
        /// Runtime defaults: logging on, verbose off, and the OEM code page for process output.
        /// </summary>
        public NPMActionBase()
        {
            LogStandardOutput = true;
            VerboseLogging = false;
            ProcessOutputEncodingType = ActionProcessEncoding.OEMCodePage;
        }

        /// <summary>
        /// Copies the user option into the base `LogOutput` flag before arguments are built, and
        /// always returns true.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            LogOutput = LogStandardOutput;
            return true;
        }

        /// <summary>
        /// Calls the base class resolution explicitly, skipping the override below, so callers get
        /// the collector-located npm path rather than ComSpec.
        /// </summary>
        protected string GetCommandPath(IBuildSteppingContext context)
        {
            return base.GetExecutablePath(context);
        }

        /// <summary>
        /// The executable given to the base class is the ComSpec shell, read from the latest
        /// environment value.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            return EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");
        }

        /// <summary>
        /// Returns the expanded contents for the Npmrc project configuration file.
        /// </summary>
        protected virtual List<string> GetNpmProjectConfigFileContents(IBuildSteppingContext context)
        {
            // Null or empty contents yield an empty list, which `UpdateNpmProjectConfigFile`
            // treats as "nothing to write".
            var buffer = new List<string>();
            if (NpmrcFileContents != null && NpmrcFileContents.Length > 0)
            {
                buffer.AddRange(context.ExpandSafeStrings(NpmrcFileContents, "Contents of Project Configuration File (.npmrc)"));
            }
            // Runs after expansion, so lines that expand to whitespace are removed too. For
            // example, ["registry=x", "", "  "] becomes ["registry=x"].
            buffer.RemoveAll(string.IsNullOrWhiteSpace);
            return buffer;
        }

        /// <summary>
        /// Writes the npmrc project settings file in the specified working directory.
        /// </summary>
        protected bool UpdateNpmProjectConfigFile(IBuildSteppingContext context)
        {
            var contentsLines = GetNpmProjectConfigFileContents(context);
            // A null list from an override counts as a failure.
            if (contentsLines == null)
            {
                return false;
            }
            // With no lines, nothing is written and any existing `.npmrc` is left in place; the
            // call still reports success.
            if (contentsLines.Count < 1)
            {
                return true;
            }

            // The working directory is the workspace path, as returned by the override below.
            var configPath = PathUtilities.Combine(GetWorkingDirectory(context), ".npmrc");
            try
            {
                // `FileMode.Create` creates the file or truncates an existing one, so earlier
                // contents are fully replaced.
                using (var stream = Alphaleonis.Win32.Filesystem.File.Open(configPath, FileMode.Create))
                using (TextWriter sw = new StreamWriter(stream))
                {
                    foreach (var line in contentsLines)
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch (Exception exception)
            {
                // Write failures are logged with the path and exception message, and false is
                // returned instead of rethrowing.
                context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while writing to Project Configuration File '{0}' : {1}", new object[] { configPath, exception.Message }), false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes `.npmrc` at the same workspace path, whether or not this action wrote it.
        /// </summary>
        protected void ClearNpmProjectConfigFile(IBuildSteppingContext context)
        {
            var destPath = PathUtilities.Combine(GetWorkingDirectory(context), ".npmrc");
            FileUtilities.DeleteFile(destPath);
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Adds global command line switches to the command args in the npm call.
        /// </summary>
        /// <param name="context">The current build stepping context.</param>
        /// <param name="commandArgs">The NPM command line arg collection.</param>
        protected virtual void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
        {
            // When logging is off, `--silent` is added and the verbose option is ignored. When
            // logging is on and verbose is set, `--verbose` is added. Otherwise neither switch is
            // added.
            if (!LogOutput)
            {
                commandArgs.Add(@"--silent");
            } 
            else if(VerboseLogging)
            {
                commandArgs.Add(@"--verbose");
            }

            // Always added; the value is joined with '=', giving `--color=false`.
            commandArgs.AddWithValue(@"--color", "false", "=");
        }

        protected override string[] GetEnvironmentVars()
        {
            var envVars = base.GetEnvironmentVars();
            // `NO_COLOR=true` is placed ahead of the inherited variables.
            return new[] { "NO_COLOR=true", }.Concat(envVars).ToArray();
        }
    }
}

/*
 * Runs Rake, or bundle exec rake when Bundler is on, with a working directory anchored to the
 * workspace. The executable is located either through a custom property or by swapping Runtime for
 * Rake in the Ruby property namespace. GetRequirements does the same swap, so the requirement and
 * the path query name the same property. GetEnvironmentVars puts the runtime's install folder at
 * the front of PATH. GetCommandLine adds optional arguments in a fixed order, with the tasks last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Properties;
using Continua.Shared.Extensions;
using Continua.Stepping;
using Continua.API.PlugIns;
using Continua.Items;
using Continua.Modules.Builds.Constants;
using Continua.Properties.Extensions;
using Continua.Shared;
using Continua.Xml;
using System.IO;
using Continua.Workflow;
using System.Diagnostics;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    [PlugIn("Build Runners", "Rake", DefaultInstanceName = "Rake [${RakeFile}]", 
        HelpUrlKey = "RakeActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class RakeAction : BuildExecuteAction
    {
        /// <summary>
        /// Returns an empty array, not null, so the action adds no property collectors of its own.
        /// </summary>
        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            return new Continua.Properties.PropertyCollector[0];
        }

        /// <summary>
        /// Precedence: WorkingFolder if set, then the folder of RakeFile, then the workspace path.
        /// For example, RakeFile src\rakefile.rb anchors to &lt;workspace&gt;\src\rakefile.rb and
        /// gives &lt;workspace&gt;\src. A path that Path.GetDirectoryName rejects becomes a
        /// SteppingException.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // If Working Folder exist, us it as Work Dir
            if (!string.IsNullOrEmpty(WorkingFolder))
            {
                string folder = context.ExpandQueries(WorkingFolder, true);
                folder = context.AnchorPathToWorkspace(folder);

                return folder;
            }

            if (!string.IsNullOrEmpty(RakeFile))
            {
                string executablePath = context.ExpandQueries(RakeFile, true);
                string path = context.AnchorPathToWorkspace(executablePath);
                string workingDirectory = string.Empty;
                try
                {
                    workingDirectory = Path.GetDirectoryName(path);
                }
                catch (Exception ex)
                {
                    throw new SteppingException(string.Format("An error occurred while getting working directory from the rake file '{0}'. Details: {1}", path, ex.Message), ex);
                }

                return workingDirectory;
            }
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Added after expansion as a bare positional argument ahead of every other Rake option. It
        /// is not validated here.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Paths", "Rake Version", IsRequired = false, Expandable = true, Description = "Specify the version of Rake to use (optional)", PlaceHolderText = "_10.1.0_")]
        public string RakeVersion { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Rake File", IsRequired = false, Expandable = true, Description = "The path and file name of your rake file.", PlaceHolderText = "$Source.myRepository$\\src\\rakefile.rb")]
        public string RakeFile { get; set; }

        /// <summary>
        /// Only consulted by GetWorkingDirectory; when set, it takes priority over the rake file's
        /// folder.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Working Folder", IsRequired = false, Expandable = true, Description = "The working folder relative to the workspace folder", PlaceHolderText = "$Workspace$\\build")]
        public string WorkingFolder { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Rake", "Rake Tasks", IsRequired = false, Expandable = true, Description = "Enter the rake tasks to execute, separate with space", PlaceHolderText = "build db:migrate ")]
        public string Tasks { get; set; }
        
        [DataMember(Order=6)]
        [PlugInProperty("Rake", "Command Line Options", IsRequired = false, Expandable = true, Description = "Extra Rake Command Line Options")]
        public string ExtraArgs { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Enable Trace", IsRequired = false, Expandable = true, Type = PlugInPropertyType.Bool, Group = "Options", Description = "Turn on invoke/execute tracing, enable full backtrace.")]
        public bool EnableTrace { get; set; }

        /// <summary>
        /// Affects two places: GetExecutablePath turns rake.bat into bundle.bat, and GetCommandLine
        /// puts exec -- rake first.
        /// </summary>
        [PlugInProperty("Options", "Use Bundler", IsRequired = true, Type = PlugInPropertyType.Bool, Group = "Options", Description = "Use Bundler (bundle exec rake)")]
        [DataMember(Order = 10)]
        public bool UseBundler { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Environment", "Environment Variables", FullWidth=true, Description = "Specify 1 name & value pair per line", PlaceHolderText = "variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 12, Type = PlugInPropertyType.MultiLineString, Group = "Environment")]
        public string[] EnvironmentVariables { get; set; }

        /// <summary>
        /// When the custom namespace is selected, the expanded custom property is used directly.
        /// Otherwise a namespace such as Ruby.Runtime.2.0 becomes Ruby.Rake.2.0 and is queried as
        /// $Agent.Ruby.Rake.2.0.Path$. Replace is case-sensitive and changes every Runtime
        /// occurrence. The rake.bat swap only changes paths containing that exact text.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            string executablePath = "";
            if (string.Equals(CustomNamespace, PropertyNamespace))
            {
                executablePath = context.ExpandQueries(this.CustomProperty);
                if (UseBundler)
                {
                    executablePath = executablePath.Replace("rake.bat", "bundle.bat");
                }
                return executablePath;
            }

            // simply change the Runtime with Rake
            string rakePropertyNamespace = PropertyNamespace.Replace("Runtime", "Rake");
            executablePath = context.ExpandQueries("$Agent." + rakePropertyNamespace + ".Path$", true);

            if (UseBundler)
            {
                executablePath = executablePath.Replace("rake.bat", "bundle.bat");
            }
            return executablePath;
        }
        public override string PropertyCollectorPattern
        {
            get { return @"ruby\.runtime\..*"; }
        }
        /// <summary>
        /// Yields one requirement, &lt;rake namespace&gt;.Path, built with the same Replace as
        /// GetExecutablePath, so both name the same agent property.
        /// </summary>
        public override IEnumerable<string> GetRequirements()
        {
            string rakePropertyNamespace = PropertyNamespace.Replace("Runtime", "Rake");
            return new string[] { rakePropertyNamespace + ".Path" };
        }
        /// <summary>
        /// Each entry whose trimmed start is path, in any case, becomes
        /// path=$Agent.&lt;PropertyNamespace&gt;.Install$;&lt;old value&gt;. For example,
        /// PATH=C:\tools becomes path=$Agent.Ruby.Runtime.2.0.Install$;C:\tools. The runtime
        /// namespace is used here, not the Rake one. When EnvironmentVariables is set, envVars is
        /// that same array, so rewritten entries are stored back into the property.
        /// </summary>
        protected override string[] GetEnvironmentVars()
        {
            string[] envVars = EnvironmentVariables ?? new string[0];
            bool pathExist = false;
            for (int i = 0; i < envVars.Length; i++)
            {
                string envVar = envVars[i];
                if (envVar.TrimStart().StartsWith("path", StringComparison.InvariantCultureIgnoreCase))
                {
                    pathExist = true;
                    string[] tmp = envVar.Split('=');
                    envVar = string.Format(@"path=$Agent.{0}.Install$;{1}", PropertyNamespace, tmp[1]);
                    // update the path value by insert Rake
                    envVars[i] = envVar;
                }
            }
            // Without a user PATH entry, a new first entry keeps the existing %path% after the
            // install folder, and the user's other variables follow unchanged.
            if (!pathExist)
            {
                // insert the new path 
                List<string> newList = new List<string>();
                newList.Add(string.Format(@"path=$Agent.{0}.Install$;%path%", PropertyNamespace));
                newList.AddRange(envVars);
                envVars = newList.ToArray();
            }
            return envVars;
        }
        /// <summary>
        /// Uses a space separator and emits: exec -- rake when Bundler is on, then the version,
        /// --trace=stdout, --rakefile with an auto-quoted path, the extra options and the tasks
        /// last. For example, Bundler on, RakeFile build.rb and tasks build test give exec -- rake
        /// --rakefile build.rb build test.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments(" ");

            if(UseBundler)
            {
                arguments.Add("exec -- rake", false);
            }

            // Rake Version
            if (!string.IsNullOrEmpty(RakeVersion))
            {
                string rakeVersion = context.ExpandQueries(RakeVersion, true);
                arguments.Add(rakeVersion, false);
            }

            // Rake Trace
            if (EnableTrace)
            {
                arguments.Add("--trace=stdout", false);
            }

            // Rake Filename
            if (!string.IsNullOrEmpty(RakeFile))
            {
                arguments.AddWithValue("--rakefile ", context.ExpandQueries(RakeFile, true), QuoteType.Auto, false);
            }

            // Extra Rake options
            if (!string.IsNullOrEmpty(ExtraArgs))
            {
                // ExtraArgs and Tasks are added as single unquoted strings, so their spaces split
                // them into separate tokens on the command line.
                string extra = context.ExpandQueries(ExtraArgs, true);
                arguments.Add(extra, false);
            }

            if (!string.IsNullOrEmpty(Tasks))
            {
                string tasks = context.ExpandQueries(Tasks, true);
                arguments.Add(tasks, false);
            }

            return arguments;
        }
    }
}

/*
 * Defines a build step that runs Rake on an agent, optionally through bundler, from the serialized
 * plug-in properties below. The overridden hooks each supply one part of the process launch: the
 * working folder, the executable path, the environment variables and the argument list. Each of
 * them expands its fields through the stepping context before use. PropertyNamespace selects the
 * Ruby runtime. The value "Custom" means the expanded CustomProperty path is used as-is. Any other
 * value has "Runtime" swapped for "Rake" to name the agent property that holds the Rake path, and
 * GetAgentRequirements builds the same name so that only suitable agents are chosen.
 */
using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using System.Collections.Generic;
using Continua.Shared.Utils;
using System.Runtime.Serialization;
using Continua.Stepping.Common;
using System.Linq;
using Alphaleonis.Win32.Filesystem;


namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("Build Runners", "Rake", DefaultInstanceName = "Rake [${RakeFile}]", HelpUrlKey = "RakeActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Options", 1)]
    [PlugInGroupOrder("Environment", 2)]
    public class RakeAction : BuildExecuteAction
    {
        /// <summary>
        /// An explicit Working Folder takes priority over the rakefile. Both are expanded and then
        /// anchored to the workspace. If neither is set the step cannot run, so a
        /// ValidationException is thrown.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            if (WorkingFolder.IsNotNullOrEmpty())
            {
                string path = context.ExpandSafeString(WorkingFolder, "Working Folder");
                path = context.AnchorPathToWorkspace(path);

                return path;
            }

            // Falls back to the folder that holds the rakefile, so Rake finds it with relative
            // tasks; for example "src\rakefile.rb" anchored to the workspace gives
            // "<workspace>\src".
            if (RakeFile.IsNotNullOrEmpty())
            {
                var reportingPathString = context.ExpandSafeString(RakeFile, "Rake File");
                var reportingPath = context.AnchorPathToWorkspace(reportingPathString);

                var directory = string.Empty;
                try
                {
                    directory = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(reportingPath);
                }
                catch (Exception ex)
                {
                    // Path parsing errors are rethrown as a SteppingException that carries both
                    // the anchored path and the inner message, so the build log shows which value
                    // failed.
                    throw new SteppingException("An error occurred while getting working directory from the rake file '" + reportingPath + "'. Details: " + ex.Message, ex);
                }

                return directory;
            }

            throw new ValidationException("Please provide either a Working Folder or Rake File.");
        }

        /// <summary>
        /// Expanded and passed to rake as a single unquoted argument ahead of every other option,
        /// matching the "_10.1.0_" placeholder form.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Paths", "Rake Version", IsRequired = false, Expandable = true, Description = "Specify the version of Rake to use (optional).", PlaceHolderText = "_10.1.0_")]
        public string RakeVersion { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Rakefile", IsRequired = false, Expandable = true, Description = "The path and filename of your rakefile. [--rakefile]", PlaceHolderText = "$Source.myRepository$\\src\\rakefile.rb", UseFileSpecs = true, FileSpecs = "rb")]
        public string RakeFile { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Working Folder", IsRequired = false, Expandable = true, Description = "The working folder relative to the workspace folder.", PlaceHolderText = "$Workspace$\\build")]
        public string WorkingFolder { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Rake", "Rake Tasks", IsRequired = false, Expandable = true, Description = "Enter the Rake tasks to execute, separate with a space.", PlaceHolderText = "build db:migrate ")]
        public string Tasks { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Rake", "Command Line Options", IsRequired = false, Expandable = true, Group = "Options", Description = "Extra Rake command line options.")]
        public string ExtraArgs { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Enable trace", IsRequired = false, Type = PlugInPropertyType.Boolean, Expandable = true, Group = "Options", Description = "Turn on invoke/execute tracing, enable full backtrace. [--trace=stdout]")]
        public bool EnableTrace { get; set; }

        [DataMember(Order = 10)]
        [PlugInProperty("Options", "Use bundler", IsRequired = true, Type = PlugInPropertyType.Boolean, Group = "Options", Description = "Use bundler. [bundle exec -- rake]")]
        public bool UseBundler { get; set; }

        /// <summary>
        /// For a non-custom runtime the path comes from an agent property, e.g. namespace
        /// "Ruby.Runtime.2.0" becomes "Ruby.Rake.2.0" and expands "$Agent.Ruby.Rake.2.0.Path$".
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            var executable = string.Empty;

            // Custom runtime
            if (string.Equals("Custom", PropertyNamespace))
            {
                // Expand path
                executable = context.ExpandSafeString(CustomProperty, "Path");

                // Use bundler
                if (UseBundler)
                {
                    // Swaps the file name in the path so bundle.bat runs instead, and
                    // GetCommandLine then adds "exec -- rake". The Replace is case-sensitive, so a
                    // path without the exact text "rake.bat" is left unchanged.
                    executable = executable.Replace("rake.bat", "bundle.bat");
                }

                return executable;
            }

            // Use selected version e.g. Rake_1.2.0
            var rake = PropertyNamespace.Replace("Runtime", "Rake");
            executable = context.ExpandSafeString("$Agent." + rake + ".Path$", null);

            // Use bundler
            if (UseBundler)
            {
                executable = executable.Replace("rake.bat", "bundle.bat");
            }

            return executable;
        }

        /// <summary>
        /// Matches collector namespaces made of an optional word character, then "ruby.runtime",
        /// then either a dot or the end of the name.
        /// </summary>
        public override string PropertyCollectorPattern { get { return @"\w?ruby\.runtime(?:\.|$)"; } }

        /// <summary>
        /// Returns the agent property names an agent must have before it can run this step.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            // Setup the Ruby requirement
            string ruby = PropertyNamespace;
            if (string.IsNullOrWhiteSpace(ruby))
            {
                // A blank namespace falls back to the last default collector. Because this class
                // returns an empty collector list, that lookup yields null here and the quoted
                // message becomes the single requirement.
                var latestRuby = GetDefaultCollectors().LastOrDefault();
                if (latestRuby == null)
                {
                    return new[] { "'Path property is empty for action with name " + SafeExpandedName() + "'" };
                }
                ruby = latestRuby.Namespace;
            }

            // Custom custom property should not look for agent capability
            if (string.Equals("Custom", ruby))
            {
                // A custom path needs no agent capability, so no requirement is returned.
                return new string[] { };
            }

            var rake = ruby.Replace("Runtime", "Rake");
            // Gives the same property name that GetExecutablePath expands, e.g. "Ruby.Runtime.2.0"
            // gives "Ruby.Rake.2.0.Path".
            return new[] { rake + ".Path" };
        }

        /// <summary>
        /// Makes sure the runtime's Install folder is at the front of the path variable for the
        /// launched process.
        /// </summary>
        protected override string[] GetEnvironmentVars()
        {
            var environmentVariables = EnvironmentVariables ?? new string[0];
            var hasPath = false;

            for (var i = 0; i < environmentVariables.Length; i++)
            {
                var ev = environmentVariables[i];
                // The match is case-insensitive and ignores leading whitespace, e.g. "
                // PATH=C:\tools" is rewritten to "path=$Agent.<namespace>.Install$;C:\tools".
                if (ev.TrimStart(Array.Empty<char>()).StartsWith("path", StringComparison.OrdinalIgnoreCase))
                {
                    // Path was entered by the user, insert at the beginning of the environment variable
                    hasPath = true;

                    var split = ev.Split('=');

                    ev = "path=$Agent." + PropertyNamespace + ".Install$;" + split[1];

                    environmentVariables[i] = ev;
                }
            }

            // Add last to keep user entered env vars at the top. Less confusing.
            if (!hasPath)
            {
                // With no user path entry, a new first entry extends the inherited %path%, and the
                // user's entries follow it in their original order.
                var updated = new List<string>
                {
                    "path=$Agent." + PropertyNamespace + ".Install$;" + "%path%"
                };
                updated.AddRange(environmentVariables);
                environmentVariables = updated.ToArray();
            }

            return environmentVariables;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var builder = new ProcessArguments(" ");

            if (UseBundler)
            {
                builder.Add("exec -- rake");
            }

            if (RakeVersion.IsNotNullOrEmpty())
            {
                var version = context.ExpandStringWithMask(RakeVersion, "Rake Version");
                // Never quoting lets a multi-word value split into several arguments. The masked
                // form is handed to the builder alongside the real value.
                builder.Add(version.Value, QuoteType.Never, maskedValue: version.MaskedValue);
            }

            if (EnableTrace)
            {
                builder.Add("--trace=stdout");
            }


            if (RakeFile.IsNotNullOrEmpty())
            {
                // The rakefile is expanded, like the other fields, and is quoted where
                // needed so a path with spaces stays one argument.
                builder.AddWithValue("--rakefile ", context.ExpandSafeString(RakeFile, "Rake File"), QuoteType.AutoDouble);
            }
            

            if (ExtraArgs.IsNotNullOrEmpty())
            {
                var extra = context.ExpandStringWithMask(ExtraArgs, "Command Line Options");
                builder.Add(extra.Value, QuoteType.Never, maskedValue: extra.MaskedValue);
            }

            if (Tasks.IsNotNullOrEmpty())
            {
                var tasks = context.ExpandStringWithMask(Tasks, "Rake Tasks");
                // Tasks go last, so rake reads them after all of its options.
                builder.Add(tasks.Value, QuoteType.Never, maskedValue: tasks.MaskedValue);
            }

            return builder;
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // No default collectors are offered, which is what sends a blank namespace to the
            // message branch in GetAgentRequirements.
            return new PropertyCollectorDefinition[] { };
        }

        /// <summary>
        /// The path fields are checked only when they are set, and then the base checks run.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (RakeFile.IsNotNullOrEmpty())
            {
                ExpressionUtils.ValidateExpressionPathField(RakeFile, "Rakefile", false);
            }

            if (WorkingFolder.IsNotNullOrEmpty())
            {
                ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);
            }

            return base.Validate(context);
        }
    }
}

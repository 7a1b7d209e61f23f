/*
 * Shared base for Bower build actions. It holds the common Bower options and logging settings, and
 * starts its process through the command interpreter named by ComSpec, in the workspace directory.
 * The executable path that the base class resolves stays reachable through GetCommandPath. A
 * default property collector searches the npm and Node.js folders and PATH for bower and stores
 * the result as Path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.BowerActions
{
    [DataContract]
    public class BowerActionBase : BuildExecuteAction
    {
        /// <summary>
        /// Sets the same values the Default entries in the attributes below declare: output logged,
        /// verbose logging off, UTF8 encoding.
        /// </summary>
        public BowerActionBase()
            : base()
        {
            LogStandardOutput = true;
            VerboseLogging = false;
            ProcessOutputEncodingType = ActionProcessEncoding.UTF8;
        }

        [DataMember(Order = 30)]
        [PlugInProperty("Options", "Production mode", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings",
             Description = "Tick if you do not wish to update devDependencies. [--production]")]
        public bool Production { get; set; }

        [DataMember(Order = 31)]
        [PlugInProperty("Options", "Force latest", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False",
            Description = "Force an update to the latest version if there is a conflict. [--force-latest]", Group = "Settings")]
        public bool ForceLatest { get; set; }

        [DataMember(Order = 40)]
        [PlugInProperty("Behaviour", "Log standard output", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        public bool LogStandardOutput { get; set; }

        /// <summary>
        /// The attribute shows this option only while LogStandardOutput is true.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Behaviour", "Verbose logging. [--verbose]", Type = PlugInPropertyType.Boolean, Default = "False", Group = "Options")]
        [VisibilityRule("LogStandardOutput", PlugInRuleOperator.EqualTo, "true")]
        public bool VerboseLogging { get; set; }

        [DataMember]
        [PlugInProperty("Process Output", "Encoding Name", Order = 1100, Type = PlugInPropertyType.Selection, Default = "UTF8",
            UseSmallInputBox = true, Group = "Environment", HoverInformation = "If your output encoding is not listed, select 'Other Code Page' to enter a code page number.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            // Copies the user's logging choice into the base class's LogOutput flag just before
            // execution.
            LogOutput = LogStandardOutput;
            return true;
        }

        /// <summary>
        /// Returns the path the base class resolves, because the GetExecutablePath override below
        /// replaces that path for launching.
        /// </summary>
        protected string GetCommandPath(IBuildSteppingContext context)
        {
            return base.GetExecutablePath(context);
        }

        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // The launched process is the command interpreter, read from the latest value of the
            // ComSpec environment variable.
            return EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // Yields one collector, keyed by a fixed GUID, that searches the npm and nodejs
            // folders and PATH for bower and records the match under the Path property.
            return new PropertyCollectorDefinition[]
            {
                new PropertyCollectorDefinition(new Guid(@"{44B5B690-43EC-4411-9EE3-E7AA65449341}"), "Bower.Default", "Default property collector for Bower", new PathFinderPlugIn()
                {
                    Executable = "bower",
                    PropertyName = "Path",
                    SearchPaths = new[] 
                    {
                        @"%APPDATA%\npm",
                        @"%PROGRAMFILES%\nodejs",
                        @"%PROGRAMFILES(x86)%\nodejs",
                        @"%PATH%"
                    },
                })
            };
        }

        public override string PropertyCollectorPattern
        {
            // Matches names that equal Bower or start with "Bower.". For example, Bower.Default
            // matches but BowerX does not.
            get { return @"^Bower(?:\.|$)"; }
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Commands run from the workspace root, not from any action-specific folder.
            return context.GetWorkspacePath();
        }
    }
}

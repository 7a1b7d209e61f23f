/*
 * This shared base for the test-import actions holds the two failure flags and the ignore-warnings
 * option. It maps the single-argument Execute onto a verbose, non-quiet call of the
 * tuple-returning overload that the subclasses override. It also expands file patterns into
 * workspace-anchored paths for them.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.API.Actions;
using Continua.Stepping.Common;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.PropertyCollectors;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    public class ImportTestsBaseAction : BuildAction
    {
        [DataMember(Order = 2)]
        [PlugInProperty("Behaviour", "Fail action if any tests fail", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool FailIfTestFails { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Behaviour", "Fail action if any tests error", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool FailIfTestErrors { get; set; }

        [PlugInProperty("Options", "Ignore warnings", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        /// <summary>
        /// The plain entry point runs with verbose on and quiet off, and keeps only the success
        /// flag while dropping the message.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            var result = Execute(context, true, false);
            return result.Item1;
        }

        /// <summary>
        /// Subclasses must override this, because the base version always reports failure.
        /// </summary>
        public virtual (bool, string) Execute(IBuildSteppingContext context, bool verbose, bool quiet)
        {
            return (false, "This function should be overridden!");
        }

        public virtual string[] FilePatterns { get; set; }

        /// <summary>
        /// Variables in each pattern are expanded, blank results are dropped, and the rest are
        /// anchored to the workspace. Any exception is logged as an error, and null is returned
        /// instead of a partial list.
        /// </summary>
        protected List<string> ExpandFilePatterns(IBuildSteppingContext context, string fieldName, string[] filePatterns)
        {
            List<string> paths = new List<string>();
            try
            {
                foreach (var item in context.ExpandSafeStrings(filePatterns, fieldName))
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        string anchoredPath = context.AnchorPathToWorkspace(item);
                        paths.Add(anchoredPath);
                    }
                }
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
                return null;
            }
            return paths;
        }
    }
}

/*
 * Build step that pins the current build with a comment. Execute expands each Comment line, joins
 * the lines with the platform newline and registers the pin. AppendComment decides whether to add
 * to an earlier pin comment or replace it. Any exception is logged as an error message and
 * reported as step failure. GetRequirements returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Common.Stepping;
using Continua.API.PlugIns;
using Continua.Stepping;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("Miscellaneous", "Pin Build", HelpUrlKey = "PinBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")] 
    public class PinBuildAction : Continua.Common.Stepping.Action, IExecutable<IBuildSteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Comment", "Comment", Type = PlugInPropertyType.MultiLineText, MaxLength = 10240, Expandable = true, Description = "Enter the pin comment here.", PlaceHolderText = "")]
        public string[] Comment { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Comment", "Append to any previous pin comment", Type = PlugInPropertyType.Boolean, Default = "true", Description = "Deselect to overwrite.")]
        public bool AppendComment { get; set; }        

        #region IExecutable Implementation

        /// <summary>
        /// Returns true only when expansion and pin registration finish without throwing; on
        /// failure only ex.Message is logged, not the stack trace.
        /// </summary>
        public bool Execute(IBuildSteppingContext context)
        {
            try
            {
                var comments = context.ExpandQueries(Comment, true);
                var newLine = Environment.NewLine;
                // E.g. the lines {"Release", "hotfix"} become "Release" and "hotfix" separated by
                // Environment.NewLine in a single pin comment.
                var comment = string.Join(newLine, comments);
                context.RegisterBuildPin(comment, AppendComment);
            }
            catch(Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
                return false;
            }
            return true;
        }

        #endregion

        #region IRequireable Implementation

        public IEnumerable<string> GetRequirements()
        {
            return new string[]{ };
        }

        #endregion
    }
}

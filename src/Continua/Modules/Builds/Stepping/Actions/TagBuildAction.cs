/*
 * Adds tags to the build or replaces them. The Tags lines are expanded, split into single words
 * and registered with the build through the stepping context. AppendTags chooses between adding
 * and overwriting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Stepping;
using Continua.Monitoring;
using Continua.Properties;
using Continua.IO;
using Continua.Properties.PlugIns;
using Continua.Shared.Services;
using Continua.Stepping;
using Continua.API.PlugIns;






namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("Miscellaneous", "Tag Build", HelpUrlKey = "TagBuildActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    public class TagBuildAction : Common.Stepping.Action, IExecutable<IBuildSteppingContext>
    {
        [PlugInProperty("Tags", "Tags", Type = PlugInPropertyType.TextArea, MaxLength = 10240, Expandable = true, Description = "Enter tags separated by a space. A tag is not required to be on a new line.", PlaceHolderText = "")]
        [DataMember(Order = 1)]
        public string[] Tags { get; set; }
        [PlugInProperty("Behaviour", "Append to tags", Type = PlugInPropertyType.Boolean, Default = "true", Description = "Deselect to overwrite.")]
        [DataMember(Order = 2)]
        public bool AppendTags { get; set; }

        public bool Execute(IBuildSteppingContext context)
        {
            try
            {
                // All lines are expanded together before any splitting, so an expanded value
                // containing spaces also becomes several tags.
                var tags = context.ExpandQueries(Tags, true);


                // Joining and re-splitting lets one line hold several tags. Lines "alpha beta" and
                // "gamma" become "alpha beta gamma" and then three tags; runs of spaces produce no
                // empty tags.
                string combined = string.Join(" ", tags);

                // When the joined text is empty, the expanded array is passed on unchanged.
                if (!string.IsNullOrEmpty(combined))
                {
                    tags = combined.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }

                context.RegisterBuildTags(tags, AppendTags);
            }
            catch (Exception ex)
            {
                // A failure in expansion or in registration is logged by its message and fails the
                // step.
                context.SendLogMessage(new Common.Stepping.Message(MessageStatusType.Error, ex.Message));
                return false;
            }
           

            return true;
        }

        /// <summary>
        /// Returns an empty array: this action declares no requirements.
        /// </summary>
        public IEnumerable<string> GetRequirements()
        {
            return new string[0];
        }
    }
}

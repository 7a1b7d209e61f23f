/*
 * Runs the Signotaur client tool and supplies the parts of its command line that are shared across
 * actions. The working directory comes from the expandable WorkingFolder, anchored to the
 * workspace. AddCommonArguments and AddFiles are protected helpers that append to a
 * ProcessArguments instance supplied by the caller. FormatDurationArg turns a TimeSpan into a
 * whole number of weeks, days or hours. A failure is logged with its exit code before the base
 * failure handling runs. The default property collector looks for the tool executable so its
 * location can fill the Path property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    public class SignotaurBaseAction : BuildExecuteAction
    {
        /// <summary>
        /// Gets or sets the path of the working folder for files to sign.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Working Folder", Order = 1,
            IsRequired = false,
            Expandable = true,
            PlaceHolderText = "$Workspace$\\signing")]
        public virtual string WorkingFolder { get; set; }

        /// <summary>
        /// Gets or sets a flag to determine if the banner should be hidden.
        /// </summary>
        [DataMember(Order = 56)]
        [PlugInProperty("Options", "No banner", Group = "Options", Order = 57, Type = PlugInPropertyType.Boolean,
            Description = "Hide the banner for a clean output. [--nb]", Default = "False")]
        public virtual bool NoBanner { get; set; }

        /// <summary>
        /// Overridden so the output encoding is offered as a selection that defaults to UTF8.
        /// AddCommonArguments reads it to choose the --encoding value.
        /// </summary>
        [DataMember(Order = 1100)]
        [PlugInProperty("Process Output", "Encoding Name", Order = 1100, Type = PlugInPropertyType.Selection, Default = "UTF8", UseSmallInputBox = true, Group = "Environment", HoverInformation = "If your output encoding is not listed, select 'Other Code Page' to enter a code page number.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Variables are expanded before anchoring, so the anchoring step sees the final text
            // of the path.
            var expandedWorkingFolder = context.ExpandSafeString(WorkingFolder, "Working Folder");
            return context.AnchorPathToWorkspace(expandedWorkingFolder);
        }

        /// <summary>
        /// Format value for durations that must be a whole number including the following:
        /// d = days
        /// w = weeks
        /// h = hours
        /// </summary>
        /// <param name="duration">The time value to format.</param>
        /// <returns>The formatted time value.</returns>
        protected static string FormatDurationArg(TimeSpan duration)
        {
            // Larger units are tried first, so the largest unit that divides exactly wins: 14 days
            // gives 14 % 7 == 0 and becomes "2w". A zero duration also passes this test and
            // becomes "0w".
            if (duration.TotalDays % 7 == 0)
                return $"{(int)(duration.TotalDays / 7)}w";

            // 3 days becomes "3d". 1.5 days fails this test and falls through, then becomes "36h"
            // at the hours check.
            if ((duration.TotalDays % 1) == 0)
                return $"{(int)duration.TotalDays}d";

            if ((duration.TotalHours % 1) == 0)
                return $"{(int)duration.TotalHours}h";
            
            // Fractional hours are rounded up. For 90 minutes, TotalHours is 1.5, so the result is
            // "2h".
            return $"{(int)Math.Ceiling(duration.TotalHours)}h";
        }
        
        protected void AddCommonArguments(ProcessArguments args, IBuildSteppingContext context)
        {
            if (NoBanner)
                args.Add("--nb");

            // Added unconditionally, unlike the banner and encoding flags.
            args.Add("--no-color");

            // With Default, no --encoding flag is passed.
            if (ProcessOutputEncodingType != ActionProcessEncoding.Default)
            {
                string encodingName;
                switch (ProcessOutputEncodingType)
                {
                    case ActionProcessEncoding.UTF8:
                        encodingName = "UTF8";
                        break;
                    case ActionProcessEncoding.UTF16:
                        encodingName = "UTF16";
                        break;
                    case ActionProcessEncoding.OEMCodePage:
                        encodingName = "OEMCodePage";
                        break;
                    default:
                        // Any other encoding passes its code page number, so 1252 gives
                        // "CodePage1252". If no encoding is returned, the value is just
                        // "CodePage".
                        encodingName = $"CodePage{GetProcessOutputEncoding(context)?.CodePage}";
                        break;
                }

                args.AddWithValue("--encoding", encodingName);
            }
        }

        protected virtual int AddFiles(ProcessArguments args, string[] expandedFilePatterns, string expandedWorkingFolder)
        {
            using (var fileMatcher = new FileMatcher(false, 1000))
            {
                var fileCount = 0;
                // ToList takes every match before the using block disposes the matcher.
                var matches = fileMatcher.GetMatches(expandedFilePatterns, null, expandedWorkingFolder).ToList();
                foreach (var file in matches)
                {
                    args.Add(file, QuoteType.WhenSpace);
                    fileCount++;
                }

                // Zero means no pattern matched a file and no file arguments were added.
                return fileCount;
            }
        }

        protected override void OnFailure(IBuildSteppingContext context, int exitCode)
        {
            // int.MinValue stands for no exit code, so the message leaves out the exit-code
            // clause.
            var exitCodeMsg = exitCode == int.MinValue ? string.Empty : $" with exit code {exitCode}";
            context.SendLogMessage(new Message(MessageStatusType.Error, $"Signotaur action failed{exitCodeMsg}.", true), false);
            base.OnFailure(context, exitCode);
        }

        #region PlugIn Support

        public override string PropertyCollectorPattern
        {
            // Matches the collector name "SignotaurTool" on its own, or followed by a dot, as in
            // "SignotaurTool.Default" below.
            get { return "^SignotaurTool(?:\\.|$)"; }
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // The fixed GUID identifies this collector. The listed folder is searched before PATH
            // for SignotaurTool.exe, and the location found fills the Path property.
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{79B78F03-9C43-4CD7-B4EC-C9DD56869E8B}"),
                    "SignotaurTool.Default",
                    "Default property collector for Signataur client tool.",
                    new PathFinderPlugIn
                    {
                        Executable = "SignotaurTool.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            @"%PROGRAMFILES%\RentaRel Technologies\Signotaur\ClientTool\",
                            @"%PATH%"
                        }
                    })
            };
        }

        #endregion
    }
}

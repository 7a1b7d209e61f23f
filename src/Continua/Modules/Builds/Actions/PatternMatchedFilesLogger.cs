/*
 * Logs, for each expanded file pattern, what a FileMatcher found for it. A pattern that starts
 * with a dash after trimming is handled as an exclusion. Each pattern with matches gets a
 * begin/end message group listing its logged files. A file is reported as excluded, as acted on
 * (found in successfulFiles), or as not overwritten (found in failedFiles). A file found in
 * neither dictionary produces no line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Logs the files matched (or excluded) by each file pattern
    /// </summary>
    public class PatternMatchedFilesLogger
    {
        public static void LogFiles(IEnumerable<string> expandedPatterns, FileMatcher fm, ILoggingContext ctx, Dictionary<string, string> successfulFiles, Dictionary<string, string> failedFiles, string actionVerb)
        {
            foreach (string expandedPattern in expandedPatterns)
            {
                // Trimming first means " -bin\*" is still treated as an exclusion.
                string pattern = expandedPattern.Trim();
                bool isExcludePattern = false;
                string header = "Pattern: " + pattern;

                if (pattern.StartsWith("-"))
                {
                    isExcludePattern = true;
                    // The dash is dropped before the lookup, so "-*.pdb" is queried as "*.pdb"
                    // with the exclude flag set.
                    pattern = pattern.Substring(1);
                    header = "Exclude Pattern: " + pattern;
                }

                (IList<FileLog> loggedFiles, bool allFilesLogged, int matchCount) = fm.GetLoggedFilesForPattern(pattern, isExcludePattern);
                int loggedCount = loggedFiles.Count;

                // Zero matches logs a single information line and opens no group.
                if (matchCount < 1)
                {
                    header += " (no matching files).";
                    ctx.SendLogMessage(new Message(MessageStatusType.Information, header));
                }
                else
                {
                    string plural = matchCount > 1 ? "s" : string.Empty;
                    // When the matcher logged fewer files than it matched, the header says so. For
                    // example, 250 matches with 100 logged gives "(250 matching files - logging
                    // first 100).".
                    string limitText = allFilesLogged ? string.Empty : string.Format(" - logging first {0}", loggedCount);
                    header = string.Format("{0} ({1} matching file{2}{3}).", header, matchCount, plural, limitText);
                    // Every Begin sent here is paired with the End after the loop, so the file
                    // lines appear grouped under this header.
                    ctx.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, header));

                    foreach (FileLog fileLog in loggedFiles)
                    {
                        if (isExcludePattern)
                        {
                            ctx.SendLogMessage(new Message(MessageStatusType.Information, "Excluded file {0}.", fileLog.File));
                        }
                        else if (fileLog.ExcludedByPatterns.Count != 0)
                        {
                            // Only the first excluding pattern is named, even if several excluded
                            // the file.
                            ctx.SendLogMessage(new Message(MessageStatusType.Warning, "File {0} was matched but excluded by pattern {1}.", fileLog.File, fileLog.ExcludedByPatterns.First()));
                        }
                        else
                        {
                            string destination;
                            // Either dictionary may be null. A null or empty destination logs only
                            // the verb and the file; otherwise " to " and the destination are
                            // added.
                            if (successfulFiles != null && successfulFiles.TryGetValue(fileLog.File, out destination))
                            {
                                Message message = string.IsNullOrEmpty(destination)
                                    ? new Message(MessageStatusType.Information, "{0} '{1}'", actionVerb, fileLog.File)
                                    : new Message(MessageStatusType.Information, "{0} '{1}' to '{2}'", actionVerb, fileLog.File, destination);
                                ctx.SendLogMessage(message);
                            }
                            else if (failedFiles != null && failedFiles.TryGetValue(fileLog.File, out destination))
                            {
                                ctx.SendLogMessage(new Message(MessageStatusType.Warning, "Did not overwrite '{0}' to '{1}'", fileLog.File, destination));
                            }
                        }
                    }

                    ctx.SendLogMessage(new MessageGroup(MessageGroupType.End));
                }
            }
        }
    }
}

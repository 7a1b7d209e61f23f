/*
 * Parses one Mercurial log record into commit metadata and lists of added, modified and deleted
 * files. The constructor fills in placeholder defaults before parsing, so a failed parse still
 * yields a usable object with ChangesetId -1 and ErrorMessage set. ParseOutput splits the text
 * with one regex and passes the file section to ParseFiles.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.Repositories
{
    public class RevisionInfo
    {
        public DateTime CommitDate { get; set; }
        public string CommitMessage { get; set; }
        public string UserName { get; set; }
        public int ChangesetId { get; set; }
        public string ChangesetIdHash { get; set; }
        public IList<string> AddedFiles { get; set; }
        public IList<string> ModifiedFiles { get; set; }
        public IList<string> DeletedFiles { get; set; }
        public string ErrorMessage { get; set; }

        public RevisionInfo(string hglogOutput)
        {
            CommitDate = DateTime.UtcNow;
            CommitMessage = "Continua Repository Detection";
            ChangesetIdHash = "none";
            UserName = "Continua";
            ChangesetId = -1;
            ChangesetIdHash = "";
            AddedFiles = new List<string>();
            ModifiedFiles = new List<string>();
            DeletedFiles = new List<string>();

            ParseOutput(hglogOutput);
        }

        private void ParseOutput(string hglogOutput)
        {
            // Expected shape is id,hash,date[[<<user>>]]files[[<<message, and Singleline lets the
            // groups span newlines. For "7,9f3c,date[[<<user>>]]\nA:a.txt\n[[<<msg" the groups are
            // 7, 9f3c, date, user, the file lines and msg.
            var regex = new Regex(@"(?<changesetid>.*),(?<changesetidhash>.*),(?<commitdate>.*)\[\[\<\<(?<user>.*)\>\>\]\](?<files>.*)\[\[\<\<(?<commitmessage>.*)", RegexOptions.Singleline);

            var match = regex.Match(hglogOutput);

            if (match.Success)
            {
                int tipRev;
                var tipRevMatch = match.Groups["changesetid"].Value;
                // A non-numeric id is treated as a failure: the raw text goes into ErrorMessage
                // and every other field keeps its default.
                if (!(int.TryParse(tipRevMatch, out tipRev))) // detect success status
                {
                    ErrorMessage = string.Format("Could not determine the tip revision of the repository. Hg returned '{0}'.", tipRevMatch);
                }
                else
                {
                    ChangesetId = tipRev;
                    ChangesetIdHash = match.Groups["changesetidhash"].Value;
                    UserName = match.Groups["user"].Value;
                    CommitMessage = match.Groups["commitmessage"].Value;
                    DateTime commitDate;
                    var commitDateMatch = match.Groups["commitdate"].Value;
                    // If the date does not parse, CommitDate keeps the UtcNow value set by the
                    // constructor.
                    var dateSuccess = DateTime.TryParse(commitDateMatch, out commitDate);
                    if (dateSuccess)
                    {
                        CommitDate = commitDate.ToUniversalTime();
                    }
                    ParseFiles(match.Groups["files"].Value);
                }
            }
            else
                ErrorMessage = "No tip revision found.";
        }
        /// <summary>
        /// Splitting on both '\r' and '\n' and removing empty entries handles either line ending.
        /// Each remaining line should be A:, M: or D: followed by a path. For example, "M:src/a.cs"
        /// adds src/a.cs to ModifiedFiles, and a line with none of these prefixes matches no case
        /// and is skipped.
        /// </summary>
        void ParseFiles(string flattenedFiles)
        {
            var changedFiles = flattenedFiles.Split(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
            var filesRegex = new Regex(@"(?<action>A|M|D):(?<filepath>.*)");

            foreach (var file in changedFiles)
            {
                var match = filesRegex.Match(file);
                var filePath = match.Groups["filepath"].Value;
                switch (match.Groups["action"].Value)
                {
                    case "A":
                        AddedFiles.Add(filePath);
                        break;
                    case "M":
                        ModifiedFiles.Add(filePath);
                        break;
                    case "D":
                        DeletedFiles.Add(filePath);
                        break;
                }
            }
        }
    }
}

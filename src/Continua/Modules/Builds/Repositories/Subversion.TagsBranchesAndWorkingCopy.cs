/*
 * Handles the tag, branch and working-copy side of a Subversion repository. It turns svn log
 * entries under the tags folder into changesets that carry tag info and a reference branch, finds
 * and checks branch folders with svn list and regex patterns, and checks or tidies a local working
 * copy. Branch names are kept per repository id in a shared cache: GetBranches reads it,
 * UpdateBranches fills it and DeleteRepositoryBranchCache drops the entry. CreateTagChangesets
 * builds tag info through AddTagInfoFromPath, back-fills reference branches, then resolves
 * reference revisions through UpdateTagReferenceRevisionToBranchRevision.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Collections;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
    {
        #region Private Methods

        /// <summary>
        /// Builds one changeset per qualifying directory path in one svn log entry, and all of them
        /// share the entry's revision, user, date and comment. Files, "m" paths, paths outside
        /// FullTagsPath, non-delete paths whose copy source fails the branch check, and updates are
        /// skipped, so an entry can yield an empty list.
        /// </summary>
        private List<IChangeset> CreateTagChangesets(string workingFolder, XmlNode logentryNode, DateTime date, int revision, string user,
            string comment, string relativeUrl, string repositoryBaseUrl)
        {
            // Carries the last known reference branch forward, so a later path without copyfrom
            // info can reuse the branch of an earlier sibling in the same entry.
            string previousPath = string.Empty;
            var changesets = new List<IChangeset>();

            foreach (XmlNode path in logentryNode.SelectNodes("paths/path"))
            {
                var kind = path.Attributes["kind"].Value;
                var pathValue = path.InnerText;
                if (kind.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    // Ignore - tags are treated by Continua as read only once created.
                    Log.Write.Debug("SVN", "CreateTagChangesets -> Ignoring file added to tag folder with path '{0}' - tags are treated by Continua as read only once created", pathValue);
                    continue;
                }
                // Rebuilt for every path, so it holds at most the one deleted path of this
                // iteration.
                var pathValueBranchDeletedFoldersOnly = new List<string>();
                var action = path.Attributes["action"].Value;
                action = action.ToLower();

                // Action codes are compared in lower case. The "continue" inside the switch moves
                // on to the next path, not just out of the switch; "a" and other codes pass
                // through with no extra work.
                switch (action)
                {
                    case "d":
                        Log.Write.Debug("SVN", "CreateTagChangesets -> Adding tag at path '{0}' to list of deleted folders", pathValue);
                        pathValueBranchDeletedFoldersOnly.Add(pathValue);
                        break;
                    case "m":
                        Log.Write.Debug("SVN", "CreateTagChangesets -> Ignoring modified tag at path '{0}' - tags are treated by Continua as read only once created", pathValue);
                        continue;
                }

                // Deleted paths must also lie under FullTagsPath; otherwise they are dropped even
                // though they were recorded above.
                if (!pathValue.StartsWith(FullTagsPath))
                {
                    Log.Write.Debug("SVN",
                        "CreateTagChangesets -> Ignoring tag at path '{0}' as it is not within the specified tags path '{1}'",
                        pathValue, FullTagsPath);
                    continue;
                }

                // Null means a non-delete path whose copy source failed
                // CheckTagReferenceBranchPath, and such paths produce no changeset.
                var tagInfo = AddTagInfoFromPath(path, pathValue, action);
                if (tagInfo is null) continue;

                //For modified tags, the tags are being updated from another tag, or a branch to another tag. The correct update would be to delete
                //the previous tag and then read the new one. For now these will get ignored.
                // NOTE: Updated tags can be removed from Continua's db cache by deleting the working folder and re-running the initial sync.
                if (tagInfo.ChangeType == ChangesetTagChangeType.Update)
                {
                    // Since "m" paths already left the loop, an Update here comes from other
                    // action codes such as "r", which AddTagInfoFromPath maps to Update.
                    Log.Write.Debug("SVN",
                        "CreateTagChangesets -> Ignoring tag at path '{0}' as it is an update - tags are treated by Continua as read only once created",
                        pathValue);
                    continue;
                }

                // The revision number serves as the changeset hash and, just below, as the tag's
                // own Hash; revision 1502 gives "1502" for both.
                var changeset = _changesetFactory.Create(null, user, date, revision.ToString(), comment, null, true, 0);

                tagInfo.Hash = revision.ToString();
                tagInfo.Message = comment;
                tagInfo.Modified = date;
                tagInfo.TaggerName = user;

                //If by some unlikely chance the Reference Branch Info wasn't present in this changeset, let's use the previous changeset's info
                if (string.IsNullOrEmpty(tagInfo.ReferenceBranchPath))
                {
                    tagInfo.ReferenceBranchPath = previousPath;
                }

                //Subversion API doesn't keep track of our branches, nor do we have a powerful way to determine (at the SVN API level)
                //which branch a particular tag was created from. We'll just assume the copy-from-path is in the branch, and set
                //that branch reference.
                if (!string.IsNullOrEmpty(tagInfo.ReferenceBranchPath))
                {
                    // Remembered so later sibling paths lacking their own copy source fall back to
                    // this branch.
                    previousPath = tagInfo.ReferenceBranchPath;
                    // Captured here so earlier siblings without their own reference revision can
                    // inherit this one in the back-fill below.
                    var referenceHash = tagInfo.ReferenceHash;

                    //Ensure we have a Branch associated
                    var branch = CreateBranch(previousPath, false);

                    //We assume the revision specified was only required to be within the reference branch at the time of the copy.
                    //Here we need to update any cs.Branch where this tag was referenced to the head of the reference branch to
                    //better surface this changeset in any branch info request.
                    if (changesets.Count > 0)
                    {
                        // Only changesets already in the list and still lacking a Branch are
                        // back-filled. The changeset being built is not added yet, so it gets its
                        // branch from a later sibling or from the pass after the loop.
                        var changesetsToUpdate = changesets.Where(x => x.Branch == null);
                        foreach (var cs in changesetsToUpdate)
                        {
                            cs.TagChangeInfo.ReferenceBranchPath = previousPath;
                            if (string.IsNullOrEmpty(cs.TagChangeInfo.ReferenceHash))
                                cs.TagChangeInfo.ReferenceHash = referenceHash;
                            cs.Branch = branch;
                        }
                    }
                }

                Log.Write.Debug("SVN",
                                "CreateTagChangesets -> Adding tag info to new changeset: {0}",
                                tagInfo.ToDetailedString());
                changeset.TagChangeInfo = tagInfo;

                // Only delete actions fill this list, so only delete changesets carry
                // DeletedFolders.
                if (pathValueBranchDeletedFoldersOnly.Count > 0)
                {
                    changeset.DeletedFolders.AddRange(pathValueBranchDeletedFoldersOnly);
                    pathValueBranchDeletedFoldersOnly.Clear();
                }
                changesets.Add(changeset);
            }

            // This is a deferred query that re-reads Branch on each enumeration. The first loop
            // below does not set Branch, so both later enumerations see the same changesets.
            var changesetsWithNoBranch = changesets.Where(x => x.Branch == null);

            //Finally, the last changeset in this loop didn't have either an Added or Updated tag since where there was changed paths when it was commited.
            //To work around this we run a ReconcileReferenceInfo query to sync up the tag changeset that needs updating, or try using the defaultbranch
            previousPath = string.Empty;
            var previousHash = string.Empty;
            // Asks the tag's own log for reference info one changeset at a time and replaces each
            // visited TagChangeInfo with the result. It stops at the first that yields a branch
            // path, and that path and hash then serve every branchless changeset.
            foreach (var cs in changesetsWithNoBranch)
            {
                cs.TagChangeInfo = SVNUpdateTagInfoFromTagLog(cs.TagChangeInfo, workingFolder, true, true);
                previousPath = cs.TagChangeInfo.ReferenceBranchPath;
                previousHash = cs.TagChangeInfo.ReferenceHash;
                if (!string.IsNullOrEmpty(previousPath))
                {
                    break;
                }
            }

            if (changesetsWithNoBranch.Any())
            {
                //Finally, if this is a deleted tag, ReconcileReferenceInfo can't help us.
                //Let's use the default branch instead.
                if (string.IsNullOrEmpty(previousPath))
                {
                    // Falls back to the default branch when no reference was found, for example in
                    // entries that only delete tags.
                    previousPath = FullDefaultBranch;
                }
                var branch = CreateBranch(previousPath, false);
                foreach (var cs in changesetsWithNoBranch)
                {
                    cs.TagChangeInfo.ReferenceBranchPath = previousPath;
                    // An existing reference revision is kept, and only empty ones take
                    // previousHash, which may itself be empty.
                    if (string.IsNullOrEmpty(cs.TagChangeInfo.ReferenceHash))
                        cs.TagChangeInfo.ReferenceHash = previousHash;
                    cs.Branch = branch;
                }
            }

            //If we find multiple changesets we're going to append the list of tags added/modified/deleted to the short comment to make it easy
            //for the users to see with history where the repository update had occurred. The API won't be looking for any commit text.
            if (changesets.Count > 1)
            {
                // Only Insert and Delete reach here. For example, two tags added in one commit
                // with comment "Release tags" become "Release tags (Added tag 'v1.0')" and
                // "Release tags (Added tag 'v1.1')". The result is passed through Snip with a
                // 10240 limit.
                foreach (var cs in changesets)
                {
                    cs.Comment = $"{cs.Comment} ({(cs.TagChangeInfo.ChangeType == ChangesetTagChangeType.Delete ? "Removed" : "Added")} tag '{cs.TagChangeInfo.Name}')".Snip(10240, -1, "… <snip> … ");
                }
            }
            // Runs last, once every changeset has a reference branch and revision, so each
            // copy-from revision can be swapped for the branch revision found by
            // SVNGetLatestRevision.
            UpdateTagReferenceRevisionToBranchRevision(workingFolder, changesets, repositoryBaseUrl);
            foreach(var result in changesets)
            {
                Log.Write.Debug("SVN", "CreateTagChangesets -> Returning changeset for tag folder {0}: {1}", relativeUrl, result.ToDetailedString());
            }
            return changesets;
        }

        /// <summary>
        /// For each changeset with both a reference revision and a reference branch, passes both to
        /// SVNGetLatestRevision and stores the answer as the new ReferenceHash. A result below 0
        /// leaves the copy-from revision as it was, and changesets missing either value are
        /// untouched.
        /// </summary>
        private void UpdateTagReferenceRevisionToBranchRevision(string workingFolder, List<IChangeset> changesets, string repositoryBaseUrl)
        {

            foreach (var cs in changesets)
            {
                var referenceHash = cs.TagChangeInfo?.ReferenceHash;
                if (!string.IsNullOrEmpty(referenceHash))
                {
                    var referenceBranch = cs.TagChangeInfo?.ReferenceBranchPath;
                    if (!string.IsNullOrEmpty(referenceBranch))
                    {
                        var latestRevision = SVNGetLatestRevision(workingFolder, referenceBranch, referenceHash, true, repositoryBaseUrl);
                        if (latestRevision > -1)
                        {
                            cs.TagChangeInfo.ReferenceHash = latestRevision.ToString();
                        }
                    }
                }
            }
        }

        private ITagInfo AddTagInfoFromPath(XmlNode pathNode, string path, string action)
        {
            // The tag name is the path below FullTagsPath with slashes trimmed; with FullTagsPath
            // "/tags", the path "/tags/v2.0/" gives "v2.0".
            var relativePath = path.StartsWith(FullTagsPath) ? path.Substring(FullTagsPath.Length) : path;
            relativePath = relativePath.Trim('/');
            var copyFromRev = pathNode.Attributes["copyfrom-rev"];
            var copyFromPath = pathNode.Attributes["copyfrom-path"];
            // When a copyfrom attribute is absent, the matching value becomes an empty string.
            var referenceReference = (copyFromRev == null) ? string.Empty : copyFromRev.InnerText;
            var referenceBranchPath = (copyFromPath == null) ? string.Empty : copyFromPath.InnerText; //This will be the full path to the copied path and will include the branch path.
            // "a" maps to Insert and "d" to Delete; any other action maps to Update.
            var changeType = action == "a" ? ChangesetTagChangeType.Insert : (action == "d" ? ChangesetTagChangeType.Delete : ChangesetTagChangeType.Update);

            // A delete needs no valid copy source, but any other action without a matching
            // reference branch returns null.
            var refBranchPath = CheckTagReferenceBranchPath(referenceBranchPath);
            if (string.IsNullOrEmpty(refBranchPath) && changeType != ChangesetTagChangeType.Delete)
            {
                Log.Write.Debug("SVN", "AddTagInfoFromPath -> Ignore tag changeset at path '{0}' as copyfrom-path '{1}' does not match the branch pattern.", path, referenceBranchPath);
                return null;
            }

            var tagInfo = _tagInfoFactory.CreateTagInfo(name: relativePath, changeType: changeType);

            // Only inserts record where the tag was copied from; deletes and updates leave the
            // reference fields for the caller to fill.
            if (changeType == ChangesetTagChangeType.Insert)
            {
                tagInfo.ReferenceHash = referenceReference;
                tagInfo.ReferenceBranchPath = refBranchPath;
            }

            return tagInfo;
        }

        /// <summary>
        /// Parse string to RepositoryAction
        /// </summary>
        /// <param name="value">String to parse to RepositoryAction</param>
        /// <returns>RepositoryAction equivalent of the string</returns>
        private static RepositoryAction ParseSourceRepositoryAction(string value)
        {
            // The match is case-sensitive, so lower-case codes and "R" map to Unknown.
            switch (value)
            {
                case "A":
                    return RepositoryAction.Added;
                case "D":
                    return RepositoryAction.Deleted;
                case "M":
                    return RepositoryAction.Modified;
                default:
                    return RepositoryAction.Unknown;
            }
        }

        /// <summary>
        /// Unlike ParseSourceRepositoryAction, this also knows "R"; anything else, including lower
        /// case, gives "Unknown".
        /// </summary>
        private static string GetActionFromSubversionCode(string code)
        {
            switch (code)
            {
                case "A":
                    return "Added";
                case "D":
                    return "Deleted";
                case "M":
                    return "Modified";
                case "R":
                    return "Replaced";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// A cache hit for this repository id skips UpdateBranches, so externals are not refreshed
        /// then, even when updateExternalsIfNotInCache is true.
        /// </summary>
        public List<string> GetBranches(string workingFolder, bool updateExternalsIfNotInCache)
        {
            if (RepositoryBranchCache.TryGetValue(_repositoryId, out var repositoryBranches))
            {
                Log.Write.Debug("SVN",
                                "GetBranches -> Got {0} branches from repository branch cache for repository with working folder at '{1}'",
                                repositoryBranches.Count, workingFolder);
            }
            else
            {
                // repositoryBranches holds only the default from the failed lookup; UpdateBranches
                // ignores it and builds a fresh list.
                repositoryBranches = UpdateBranches(workingFolder, repositoryBranches, updateExternalsIfNotInCache);
            }

            return repositoryBranches;
        }

        /// <summary>
        /// Lists branches afresh, optionally updates externals for each branch folder and then for
        /// the default branch, and stores the list in the shared cache for this repository id.
        /// </summary>
        private List<string> UpdateBranches(string workingFolder, List<string> repositoryBranches, bool updateExternals)
        {
            repositoryBranches = IdentifyBranches(workingFolder);
            Log.Write.Debug("SVN",
                            "UpdateBranches -> Identified {0} branches for repository with working folder at '{1}'",
                            repositoryBranches.Count, workingFolder);

            if (updateExternals)
            {
                foreach (var branch in repositoryBranches)
                {
                    SetCurrentOperation("Updating externals for branch: " + branch, 1);
                    // Joins _branchesPath and the branch name, delimited on both sides, into the
                    // folder passed to UpdateFolderExternals.
                    var branchFolder = _branchesPath.AddBothPathDelimiters() + branch.RemoveLeadingPathDelimiter().AddTrailingPathDelimiter();
                    Log.Write.Debug("SVN", "UpdateBranches -> Updating externals for branch '{0}' for repository with working folder at '{1}'", branchFolder, workingFolder);
                    UpdateFolderExternals(workingFolder, branchFolder);
                }
                SetCurrentOperation("Updating externals for default branch: " + _defaultBranch, 1);
                Log.Write.Debug("SVN", "UpdateBranches -> Updating externals for default branch '{0}' for repository with working folder at '{1}'", FullDefaultBranch, workingFolder);
                // The default branch is updated after the named branches, even when no branches
                // were found.
                UpdateFolderExternals(workingFolder, FullDefaultBranch);
            }

            // The update delegate throws away any existing list and stores the new one.
            RepositoryBranchCache.AddOrUpdate(_repositoryId, repositoryBranches, (key, existingList) => repositoryBranches);

            return repositoryBranches;
        }

        /// <summary>
        /// Lists directory lines under _branchesPath, recursively unless
        /// _matchBranchTopLevelFolderOnly is set, and keeps those whose "/"-prefixed form matches
        /// the anchored branch pattern. Matches starting with '.' or '~' are skipped and duplicates
        /// removed, and names are returned without outer delimiters.
        /// </summary>
        public List<string> IdentifyBranches(string workingFolder)
        {
            SetCurrentOperation("Getting list of branches", 1);

            Log.Write.Debug("SVN",
                            "IdentifyBranches -> Start. Branches path = '{0}'",
                            _branchesPath);
            // The filter keeps only lines ending in "/", that is, directory entries.
            var repositoryList =
                SVNList(
                        workingFolder,
                        _branchesPath,
                        !_matchBranchTopLevelFolderOnly,
                        false,
                        true,
                        false,
                        l => l.EndsWith("/"));
            Log.Write.Debug("SVN",
                            "IdentifyBranches -> List for branches path '{0}' returned {1} lines",
                            _branchesPath,
                            repositoryList.Count());
            // This regular expression splits off and doesn't match the trailing "/" at the end of lines returned by SVN List.
            var branchPatternRegex =
                new Regex(_branchPattern.AddTrailingPathDelimiter("$").AddLeadingPathDelimiter("^"),
                          _branchPatternRegexOptions);
            var branchList = new List<string>();
            foreach (var branch in repositoryList)
            {
                var matchPath = ("/" + branch); // We want regex patterns to always begin with a "/" - position 0 is not a line-break boundary.
                var match = branchPatternRegex.Match(matchPath);

                // Group 0 is the whole match, and its first character decides the '.' and '~'
                // exclusion.
                if (match.Success && match.Groups[0].Value[0] != '.' && match.Groups[0].Value[0] != '~')
                    branchList.Add(match.Groups[0].Value.RemoveBothPathDelimiters());
            }

            // Distinct drops names that more than one listed line reduced to.
            var returnList = branchList.Distinct().ToList();
            Log.Write.Debug("SVN",
                            "IdentifyBranches -> Returning list of branches with count: {0}", returnList.Count());
            return returnList;
        }

        /// <summary>
        /// Searches outward from fullPath for a folder whose whole path the pattern matches and
        /// returns true at the first one. An empty fullBranchPattern falls back to fullPath, and if
        /// both are empty the result is false. Without recurseFolders, only fullPath's direct
        /// entries are tested.
        /// </summary>
        public bool ValidateBranchPattern(string fullPath, string fullBranchPattern = null, bool recurseFolders = false)
        {
            if (string.IsNullOrEmpty(fullBranchPattern))
                fullBranchPattern = fullPath;

            if (string.IsNullOrEmpty(fullBranchPattern))
            {
                Log.Write.Debug("SVN", "ValidateBranchPattern -> Start. full branch pattern is null");
                return false;
            }

            Log.Write.Debug("SVN", "ValidateBranchPattern -> Start. full branch pattern is '{0}'", fullBranchPattern);

            var regex = new Regex(fullBranchPattern, RegexOptions.IgnoreCase);
            // Reduces the pattern to its literal words. \x escapes, other escaped characters, [..]
            // classes and {..} and <..> groups each become ".", and splitting on regex symbols
            // leaves the literals; "/branches/[^/]+/" becomes "/branches/.+/" and yields the
            // single segment "branches".
            var cleanedBranchPattern = Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(fullBranchPattern, @"\\x..", "."), @"\\.", "."), @"\[[^\]]*\]", "."), @"\{[^\}]*\}", "."), @"\<[^\>]*\>", ".");
            var splitCriteria = new[] {".", "*", "+", "/", "^", "$", "[", "]", "(", ")", "?", "|", "{", "}", ":"};
            var segments = cleanedBranchPattern.Split(splitCriteria, StringSplitOptions.RemoveEmptyEntries);
            Log.Write.Debug("SVN", "ValidateBranchPattern -> Running regex to get branchStart");
            // Limits descent further down; it stays "/" unless _branchStartRegExPattern captures a
            // branchStart group from the pattern.
            var branchStart = "/";
            var branchStartRegex = new Regex(_branchStartRegExPattern, RegexOptions.IgnoreCase);
            var branchStartMatch = branchStartRegex.Match(fullBranchPattern);
            if (branchStartMatch.Success)
            {
                branchStart = branchStartMatch.Groups["branchStart"].Value;
            }
            Log.Write.Debug("SVN", "ValidateBranchPattern -> branchStart is {0}", branchStart);

            var folders = new List<SearchFolder>();
            var rootFolder = new SearchFolder {Path = fullPath, Depth = 0, MatchCount = 0};
            folders.Add(rootFolder);
            while (folders.Count > 0)
            {
                // Picks the lowest depth first, then the highest MatchCount, then the path. The
                // search therefore finishes each level before going deeper, and within a level it
                // tries the folders sharing the most pattern literals first.
                var currentFolder = folders.OrderBy(f => f.Depth).ThenByDescending(f => f.MatchCount).ThenBy(f => f.Path).First();
                var folderPath = currentFolder.Path;
                folders.Remove(currentFolder);

                Log.Write.Debug("SVN", "ValidateBranchPattern -> Listing lists in current folder '{0}'", currentFolder);
                IEnumerable<string> branchLines;
                try
                {
                    branchLines =
                    SVNList(null,
                            folderPath,
                            false,
                            false,
                            true,
                            false,
                            l => l.EndsWith("/"));
                }
                catch (SubversionValidationException ex)
                {
                    // A SubversionValidationException surfaces as a ValidationException naming the
                    // pattern and carrying Subversion's output; other exceptions propagate as they
                    // are.
                    throw new ValidationException("Error while validating Branch Or Tag Patterns '" + fullBranchPattern + "': " + ex.Message + ". Output from Subversion: " + ex.Output);
                }

                if (!branchLines.Any(line => !string.IsNullOrWhiteSpace(line)))
                {
                    Log.Write.Debug("SVN", "ValidateBranchPattern -> No lines found continuing to next folder. CurrentFolder is '{0}'", currentFolder);
                    continue;
                }
                var i = 0;
                foreach (var branchLine in branchLines)
                {
                    ++i;
                    // Joins parent and entry with a single delimiter, and a null folderPath counts
                    // as empty.
                    var line = (folderPath ?? string.Empty).RemoveTrailingPathDelimiter() + branchLine.AddLeadingPathDelimiter();
                    Log.Write.Debug("SVN",
                                    "ValidateBranchPattern -> Checking branchLine '{0}' against FullBranchPattern '{1}'",
                                    line, fullBranchPattern);
                    var match = regex.Match(line);
                    if (match.Success)
                    {
                        var firstMatch = match.Groups[0].Value;
                        // A match covering only part of the line is rejected; only a match equal
                        // to the whole line returns true.
                        if (!line.Equals(firstMatch)) // ensure our match isn't a substring of the line.
                        {
                            Log.Write.Debug("SVN",
                                            "ValidateBranchPattern -> Match found but match '{0}' does not equal the full branch line '{1}'",
                                            match.Groups[0], line);
                            continue;
                        }
                        Log.Write.Debug("SVN", "ValidateBranchPattern -> Match found after processing {0} lines - returning true", i);
                        return true;
                    }
                    if (!recurseFolders)
                        continue;

                    Log.Write.Debug("SVN", "ValidateBranchPattern -> Checking branchLine '{0}' is not a file", line);
                    if (!line.EndsWith("/"))
                        continue;

                    Log.Write.Debug("SVN",
                                    "ValidateBranchPattern -> Checking branchLine '{0}' matches against branchStart '{1}'",
                                    line, branchStart);
                    // Descends only into folders that lead to branchStart or lie beneath it. With
                    // branchStart "/proj/branches/", both "/proj/" and "/proj/branches/a/"
                    // qualify, but "/other/" does not.
                    if (!line.StartsWith(branchStart) && !branchStart.StartsWith(line))
                        continue;

                    Log.Write.Debug("SVN",
                                    "ValidateBranchPattern -> BranchLine '{0}' matches against branchStart '{1}'", line,
                                    branchStart);
                    var matchCount = 0;
                    foreach (var segment in segments)
                    {
                        // Scores a folder by literal length times occurrences; "/proj/branches/"
                        // with segments "proj" and "branches" scores 1×4 + 1×8 = 12. Each segment
                        // is used as a regex pattern.
                        matchCount += Regex.Matches(line, segment).Count * segment.Length;
                    }
                    Log.Write.Debug("SVN",
                                    "ValidateBranchPattern -> BranchLine '{0}' has a word match count of {1}. Adding to folders to search.", line,
                                    matchCount);
                    var searchFolder = new SearchFolder { Path = line, Depth = currentFolder.Depth + 1, MatchCount = matchCount };
                    folders.Add(searchFolder);

                }
                Log.Write.Debug("SVN", "ValidateBranchPattern -> Processed {0} lines", i);
            }
            Log.Write.Debug("SVN", "ValidateBranchPattern -> No match found returning false");
            // Reached only when the queue empties without a full match.
            return false;
        }

        /// <summary>
        /// Runs svn list with depth empty and XML output on relativePath. It returns true when the
        /// path is a directory or no entry comes back, and false on validation, missing-directory
        /// or missing-branch errors. It throws ValidationException when the path is a file.
        /// </summary>
        public bool ValidateTagsPath(string relativePath, bool useCredentials = true, bool retrying = false)
        {
            Log.Write.Debug("SVN", "ValidateTagsPath -> Start. relativePath = '{0}'", relativePath ?? "(null)");

            var arguments = new ProcessArguments();
            arguments.Add("list");
            arguments.AddWithValue("--depth", "empty");
            arguments.Add("--xml"); // without -R we will only get one level.
            AppendCommonArguments(arguments,
                                  null,
                                  useCredentials,
                                  false,
                                  relativePath);

            try
            {
                Log.Write.Debug("SVN", "ValidateTagsPath -> RunProcess with args '{0}'", arguments);
                var output = RunProcess(arguments, null);
                var document = new XmlDocument();
                try
                {
                    document.Load(new StringReader(output));
                }
                catch (XmlException ex)
                {
                    throw new UnexpectedApplicationOutputException(string.Format("Unexpected output received from Subversion after running process with args {0}.", arguments), ex, output);
                }

                var listEntryNode = document.SelectSingleNode("/lists/list/entry");
                if (listEntryNode == null)
                    return true;

                var nodeToCheck = listEntryNode.Attributes["kind"];
                var kind = nodeToCheck == null ? string.Empty : nodeToCheck.Value;
                // With no kind attribute the kind is guessed: a trailing "/" means dir, and
                // otherwise a file name containing "." counts as a file, so "tags/v1" is a dir but
                // "tags/release.txt" is a file.
                if (string.IsNullOrEmpty(kind))
                {
                    if (relativePath.EndsWith("/"))
                        kind = "dir";
                    else
                    {
                        kind = PathUtilities.GetFileName(relativePath).Contains(".") ? "file" : "dir";
                        Log.Write.Debug("SVN",
                                        "ValidateTagsPath -> kind information is missing for path '{0}' in list entry - guessing that it is of kind '{1}'",
                                        relativePath, kind);
                    }
                }
                if (kind.ToLower() == "dir")
                    return true;

                // Thrown inside the try but not a ProcessException, so it reaches the caller
                // instead of turning into false.
                throw new ValidationException("The path '" + relativePath + "' points to a file in the repository.");
            }
            catch (ProcessException ex)
            {
                var bex = HandleProcessException(ex);
                // On an authentication failure, retries once with the credential flag flipped, and
                // retrying=true stops any further retry. If the retry throws, its exception is
                // rethrown only when this call ran without credentials; otherwise the original
                // error is classified below.
                if (bex is SubversionAuthenticationException && !retrying)
                {
                    try
                    {
                        return ValidateTagsPath(relativePath, !useCredentials, true);
                    }
                    catch (Exception)
                    {
                        if (!useCredentials)
                            throw;
                    }
                }
                if (bex is SubversionValidationException || bex is SubversionDirectoryNotFoundException || bex is SubversionBranchNotFoundException)
                    return false;
                // Any other error is rethrown as the exception HandleProcessException produced.
                throw bex;
            }
        }

        private bool CheckForCancellation()
        {
            // False when there is no cancellation source.
            return _cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested;
        }

        public void DeleteRepositoryBranchCache()
        {
            // Drops this repository's cached branches, so the next GetBranches lists them again.
            RepositoryBranchCache.TryRemove(_repositoryId, out var _);
        }

        public static bool IsSVNWorkingCopy(string workingFolder)
        {
            // A working copy is recognised only by a ".svn" or "_svn" folder directly under
            // workingFolder.
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(PathUtilities.Combine(workingFolder, ".svn")) && !Alphaleonis.Win32.Filesystem.Directory.Exists(PathUtilities.Combine(workingFolder, "_svn")))
            {
                return false;
            }
            return true;
        }

        private bool IsSVNCorrectWorkingCopy(string workingFolder, string repositoryUrl)
        {
            var correctWorkingCopy = false;
            // Strips a peg revision after the last "@" before comparing, so a URL ending in "@120"
            // is compared without that suffix.
            var atIndex = repositoryUrl.LastIndexOf("@");
            if (atIndex > -1)
                repositoryUrl = repositoryUrl.Substring(0, atIndex);
            var output = SVNInfo(workingFolder, null, false, false, null, false, true);
            // Anchored at line start so lines such as "Relative URL:" don't match; the capture
            // stops at whitespace or '@'.
            var regex = new Regex(@"^url:\s*(?<url>[^\s@]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var match = regex.Match(output);
            if (match.Success)
            {
                var url = match.Groups["url"].Value;
                // The configured URL is trimmed and escaped, then compared ignoring case. When the
                // URL line is missing, the result stays false.
                correctWorkingCopy = url.Equals(Uri.EscapeUriString(repositoryUrl.Trim()), StringComparison.OrdinalIgnoreCase);
            }

            return correctWorkingCopy;
        }

        /// <summary>
        /// Deletes paths that svn status marks as unversioned ("?") and, with removeExternals,
        /// externals ("X" in either case), taking each path from column 8 onward. Paths starting
        /// ".hg" are kept, and failures are logged rather than thrown.
        /// </summary>
        private void DeleteUnversionedPaths(string workingFolder, IEnumerable<string> statuslines, bool removeExternals)
        {
            // Ensure no unversioned files remain in the repository as they will remain in the cache. This may result in a clean changeset not being retrievable
            // if it adds a folder - when folders are retrieved Continua first deletes any remaining files in a folder before adding in the initial change-set.
            try
            {
                // removeExternals:
                //     true: include lines that start with a capital x as externals should be unversioned.
                //     false: include only lines that start with a question mark as we don't remove externals.
                var unversionedPathsToDelete =
                    (from lineToLower in
                        (removeExternals
                            ? statuslines.Where(p => p.StartsWith("?") || p.StartsWith("x", StringComparison.OrdinalIgnoreCase))
                            : statuslines.Where(p => p.StartsWith("?")))
                     select lineToLower.SafeSubstring(8).Trim()).Where(l => !l.StartsWith(".hg"));

                // The query is deferred, so Any, Count, the message and the delete each re-run it
                // over statuslines.
                if (!unversionedPathsToDelete.Any())
                    return;

                string unversionedPathsToDeleteForOutput = GetTruncatedListForMessage(unversionedPathsToDelete);

                Log.Write.Debug("SVN", "Deleting the following {0} unversioned paths from working folder '{1}': \n{2}",
                                unversionedPathsToDelete.Count(), workingFolder, unversionedPathsToDeleteForOutput);

                // Status paths are relative, so each is rooted at workingFolder before deletion.
                DirectoryHelper.DeletePathList(unversionedPathsToDelete.Select(p => PathUtilities.Combine(workingFolder, p)).ToList());
            }
            catch (Exception deletingEx)
            {
                Log.Write.Error("SVN", "Error occurred while deleting unversioned files from repository cache. Message: {0}",
                                deletingEx.Message);
            }
        }

        private static string GetTruncatedListForMessage(IEnumerable<string> unversionedPathsToDelete)
        {
            // With 20 paths, the message lists the first 15 and then "... plus 5 more"; 15 or
            // fewer are listed in full, one per line.
            var count = unversionedPathsToDelete.Count();

            var enumerableToOutput = unversionedPathsToDelete;
            if (count > 15)
            {
                enumerableToOutput =
                    unversionedPathsToDelete.Take(15).Concat(
                        new[] { string.Format("... plus {0} more", count - 15) });
            }
            return string.Join(Environment.NewLine, enumerableToOutput);
        }

        /// <summary>
        /// Reads the current depth from svn info and calls SVNDepthUpdate only when it must change:
        /// to "infinity" when checking out files, and to "empty" otherwise.
        /// </summary>
        private void EnsureCorrectWorkingFolderDepth(string workingFolder, bool checkoutFiles)
        {
            // Ensure the sparse checkout depth matches the need of our branch and external update operations:
            // For the first (full-clone) request, the depth needs to be "infinity"
            // After full clone, the depth needs to be decreased to "empty" to prevent Subversion downloading all files when a SVN LIST operation is performed.
            var subversionInfoOutput = SVNInfo(workingFolder, null, false, false, null, false, true);

            // When svn info prints nothing, the depth is left alone.
            if (string.IsNullOrWhiteSpace(subversionInfoOutput))
                return;

            var regex = new Regex(@"^depth:\s*(?<depth>\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            var correctWorkingCopy = string.Empty;
            var match = regex.Match(subversionInfoOutput);
            if (match.Success)
            {
                correctWorkingCopy = match.Groups["depth"].Value;
            }

            if (checkoutFiles)
            {
                //If we are not on an empty folder "infinity" is ok.
                if (!string.IsNullOrWhiteSpace(correctWorkingCopy) && correctWorkingCopy.ToLower() != "infinity")
                {
                    SVNDepthUpdate(workingFolder, "infinity", true, true, false);
                }
            }
            else
            {
                // Without checkoutFiles, an unknown depth is treated as wrong and forced to empty.
                if (string.IsNullOrWhiteSpace(correctWorkingCopy) || correctWorkingCopy.ToLower() != "empty")
                    SVNDepthUpdate(workingFolder, "empty", true, true, false);
            }
        }

        #endregion
    }
}

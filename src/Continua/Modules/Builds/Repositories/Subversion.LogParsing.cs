/*
 * Turns the XML that Subversion's log command prints into changeset and tag objects for the build
 * system. ParseLogOutput walks each logentry newer than a known revision and reads its revision,
 * date, author and message. It then passes the entry to one of three builders:
 * CreateTagChangesets, CreateChangeset for the default branch or an external, or
 * CreateBranchChangesets, which splits one commit into a changeset per branch using the branch
 * regexes. GetAllTags runs a verbose log on the tags path and streams the result through
 * ParseLogOutputForTags and ParsePath. It keeps only tags copied from a configured branch whose
 * folder still exists, then looks up a better source revision for each. All methods read shared
 * instance state: the branch regexes, _branchesPath, FullDefaultBranch, FullTagsPath and the
 * changeset, branch and tag factories.
 */
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
    {
        /// <summary>
        /// Returns the new changesets and reports through highestRevision the largest revision
        /// accepted, which never drops below currentRevision. Entries at or below currentRevision
        /// are skipped, so the caller may pass a log range that overlaps what it has already
        /// processed.
        /// </summary>
        private List<IChangeset> ParseLogOutput(string output, string workingDirectory, int currentRevision, out int highestRevision, bool isDefaultBranch, bool isExternal, bool isTag, string relativeUrl, string repositoryBaseUrl)
        {
            var changesets = new List<IChangeset>();

            // The out parameter is set before the early return, so empty output yields an empty
            // list and highestRevision equal to currentRevision.
            highestRevision = currentRevision;

            if (string.IsNullOrEmpty(output))
            {
                return changesets;
            }

            XmlNodeList singleXmlNodes;
            var document = new XmlDocument();

            // Malformed XML is rewrapped with the raw output attached, so callers see one
            // exception type for any unreadable log.
            try
            {
                var reader = new StringReader(output);
                document.Load(reader);
                singleXmlNodes = document.SelectNodes("log/logentry");
            }
            catch (XmlException ex)
            {
                throw new UnexpectedApplicationOutputException("Unexpected output received from Subversion", ex, output);
            }

            // A null selection is treated as bad output rather than as an empty log. A document
            // with no logentry elements simply makes the loop below do nothing.
            if (singleXmlNodes == null)
            {
                throw new UnexpectedApplicationOutputException("Unexpected output received from Subversion - no log/logentry nodes selected", output);
            }

            // The combined URL is used only in the warning messages below, to tell the reader
            // which location a bad entry came from.
            string url = StringExtensions.AddTrailingPathDelimiter(repositoryBaseUrl, "/");
            if (!string.IsNullOrEmpty(relativeUrl))
            {
                url += StringExtensions.AddTrailingPathDelimiter(relativeUrl.RemoveLeadingPathDelimiter(), "/");
            }

            // Each entry is handled fully, including any Subversion calls it triggers, before the
            // next one is read, so the output keeps the order of the log.
            foreach (XmlNode node in singleXmlNodes)
            {
                XmlAttribute attrib;
                string user;
                int revision;
                DateTime date;
                string comment;

                // Any failure while reading one entry (missing revision, unparsable number or
                // date, or a failing property lookup) is rewrapped with that entry's inner XML. It
                // aborts the whole parse, and no partial list is returned.
                try
                {
                    attrib = node.Attributes["revision"];
                    if (attrib == null)
                    {
                        throw new MissingFieldException("The revision attribute is missing from the log entry node");
                    }

                    // The revision is parsed with the current culture, and a non-numeric value
                    // lands in the catch below.
                    revision = int.Parse(attrib.Value, CultureInfo.CurrentCulture);

                    if (revision <= currentRevision)
                    {
                        continue;
                    }

                    var dateNode = node.SelectSingleNode("date");
                    if (dateNode == null)
                    {
                        // An entry without a date is still accepted, stamped with the current UTC
                        // time, and a warning records the substitution.
                        date = DateTime.UtcNow;
                        Log.Write.Warning("Subversion", "Log entry for revision {0} on url '{1}' does not include a date. Using current date time: {2}", revision, url, date);
                    }
                    else
                    {
                        // The parsed timestamp is converted to UTC so that changesets from every
                        // branch builder carry comparable times.
                        date = DateTime.Parse(dateNode.InnerText, CultureInfo.CurrentCulture).ToUniversalTime();
                    }

                    // A missing author element becomes the literal placeholder instead of a null
                    // user.
                    user = node.SelectSingleNode("author")?.InnerText ?? "(no author)";

                    // For tags, a non-empty "ContinuaCI:author" revision property replaces the log
                    // author. This costs one extra Subversion call for every new tag entry.
                    if (isTag)
                    {
                        var author = SVNGetProp(workingDirectory, "ContinuaCI:author", revision, true, true, true);
                        if (!string.IsNullOrEmpty(author))
                        {
                            user = author.Trim();
                        }
                    }

                    var commentNode = node.SelectSingleNode("msg");
                    if (commentNode == null)
                    {
                        // A clone is edited so the warning can show the entry without its possibly
                        // long paths list. The original node must keep its paths, because the
                        // changeset builders below read paths/path from it.
                        var cloneNode = node.Clone();
                        var pathsNode = cloneNode.SelectSingleNode("paths");
                        if (pathsNode != null)
                        {
                            cloneNode.RemoveChild(pathsNode);
                        }
                        Log.Write.Warning("Subversion", "Log entry for revision {0} on url '{1}' does not include a msg element. Changeset comment will be empty. The outer XML for the log entry (without the paths) is: {2}", revision, url, cloneNode.OuterXml);
                    }
                    comment = commentNode?.InnerText ?? string.Empty;
                }
                catch (Exception ex)
                {
                    throw new UnexpectedApplicationOutputException("Subversion output an invalid log entry node: " + ex.Message, ex, node.InnerXml);
                }

                // The highest revision is only raised after an entry has parsed successfully and
                // passed the currentRevision filter.
                if (revision > highestRevision)
                {
                    highestRevision = revision;
                }

                // The tag flag wins over the others. Default-branch and external entries always
                // give exactly one changeset, while branch entries can give none or several.
                if (isTag)
                {
                    Log.Write.Debug("SVN", "ParseLogOutput -> Creating list of tag changesets with workingDirectory '{0}', date '{1}', revision '{2}', user '{3}', comment '{4}', isDefaultBranch '{5}'", workingDirectory, date, revision, user, comment, isDefaultBranch);
                    var tagChangesets = CreateTagChangesets(workingDirectory, node, date, revision, user, comment, relativeUrl, repositoryBaseUrl);
                    Log.Write.Debug("SVN", "ParseLogOutput -> Adding {0} tag changeset(s) to changeset list", tagChangesets.Count);
                    changesets.AddRange(tagChangesets);
                }
                else if (isDefaultBranch || isExternal)
                {
                    Log.Write.Debug("SVN", "ParseLogOutput -> Creating changeset with workingDirectory '{0}', date '{1}', revision '{2}', user '{3}', comment '{4}', isDefaultBranch '{5}'", workingDirectory, date, revision, user, comment, isDefaultBranch);
                    var change = CreateChangeset(workingDirectory, node, date, revision, user, comment, isExternal, relativeUrl);
                    Log.Write.Debug("SVN", "ParseLogOutput -> Adding one changeset(s) to changeset list");
                    changesets.Add(change);
                }
                else
                {
                    Log.Write.Debug("SVN", "ParseLogOutput -> Creating list of branch changesets with workingDirectory '{0}', date '{1}', revision '{2}', user '{3}', comment '{4}', isDefaultBranch '{5}'", workingDirectory, date, revision, user, comment, isDefaultBranch);
                    var branchChangesets = CreateBranchChangesets(workingDirectory, node, date, revision, user, comment, isDefaultBranch, relativeUrl);
                    Log.Write.Debug("SVN", "ParseLogOutput -> Adding {0} branch changeset(s) to changeset list", branchChangesets.Count);
                    changesets.AddRange(branchChangesets);
                }
            }

            return changesets;
        }

        /// <summary>
        /// Lists the folders under path at the given revision and returns full branch paths whose
        /// relative form matches _branchPattern. A branch-not-found or directory-not-found error
        /// from the listing gives an empty list instead of an exception.
        /// </summary>
        private List<string> GetFoldersUnderPathMatchingBranchPattern(string workingFolder, string path, int revision)
        {
            Log.Write.Debug("SVN", "GetFoldersUnderPathMatchingBranchPattern -> Start. Path = '{0}'", path);
            IEnumerable<string> allFoldersInHierarchy = null;

            try
            {
                // The listing is recursive unless only top-level folders should be matched. The
                // line filter keeps entries ending in "/", which are folders.
                allFoldersInHierarchy = SVNList(workingFolder, path, !_matchBranchTopLevelFolderOnly, false, true, false, l => l.EndsWith("/"), revision);
                Log.Write.Debug("SVN", "GetFoldersUnderPathMatchingBranchPattern -> List for path '{0}' returned {1} lines", path, allFoldersInHierarchy.Count());
            }
            catch (SubversionBranchNotFoundException ex)
            {
                Log.Write.Debug("SVN", "GetFoldersUnderPathMatchingBranchPattern -> Error: Bracnh not found while running list for path '{0}'. Message: {1}. Output: {2}. Returning empty list.", path, ex.Message, ex.Output);
                return new List<string>();
            }
            catch (SubversionDirectoryNotFoundException ex)
            {
                Log.Write.Debug("SVN", "GetFoldersUnderPathMatchingBranchPattern -> Error: Directory not found while running list for path '{0}'. Message: {1}. Output: {2}. Returning empty list.", path, ex.Message, ex.Output);
                return new List<string>();
            }

            // The pattern is wrapped with "^" and "$" so the regex has to match the whole adjusted
            // folder path, not just part of it.
            var branchRegex = new Regex(_branchPattern.AddTrailingPathDelimiter("$").AddLeadingPathDelimiter("^"), _branchPatternRegexOptions);

            var branches = new List<string>();
            // The branches root is stripped so the regex sees paths relative to it. For example,
            // with _branchesPath "/branches/", path "/branches/feature/" and listed line "x/",
            // adjustedFolder becomes "/feature/x/" and the stored branch path
            // "/branches/feature/x/".
            var adjustedPath = path.Trim();
            if (adjustedPath.StartsWith(_branchesPath))
            {
                adjustedPath = adjustedPath.Substring(_branchesPath.Length);
            }
            foreach (var folder in allFoldersInHierarchy)
            {
                var adjustedFolder = adjustedPath.AddBothPathDelimiters("/") + folder.RemoveLeadingPathDelimiter("/").AddTrailingPathDelimiter("/");
                var match = branchRegex.Match(adjustedFolder);
                if (match.Success)
                {
                    // Because the regex is anchored, group 0 is the whole adjusted folder, so this
                    // is the first character of its top segment after the slashes are trimmed.
                    var firstChar = match.Groups[0].Value.RemoveBothPathDelimiters("/")[0];
                    if (firstChar == '.')
                    {
                        // Skip hidden folders starting with "."
                        continue;
                    }
                    // Folders whose top segment starts with "~" are skipped, the same way as the
                    // dot folders above.
                    if (firstChar == '~')
                    {
                        continue;
                    }
                    // The branches root is put back in front of the relative folder, with its
                    // trailing slash removed so the leading slash of adjustedFolder is not
                    // doubled.
                    var branchPath = _branchesPath.RemoveTrailingPathDelimiter("/") + adjustedFolder;
                    branches.Add(branchPath);
                }
            }

            // Duplicate branch paths are removed before returning, so a caller that adds each
            // result to a dictionary never sees the same key twice from one listing.
            var distinctBranches = branches.Distinct().ToList();
            Log.Write.Debug("SVN", "GetFoldersUnderPathMatchingBranchPattern -> Returning list of branches with count: {0}", distinctBranches.Count());
            return distinctBranches;
        }

        /// <summary>
        /// Splits one log entry into one changeset per branch the entry touched. A branch is
        /// identified by the text the branch regex matched at the start of a changed path.
        /// </summary>
        private List<IChangeset> CreateBranchChangesets(string workingDirectory, XmlNode logEntryNode, DateTime date, int revision, string user, string comment, bool isDefaultBranch, string relativeUrl)
        {
            var changesets = new List<IChangeset>();
            // The three dictionaries share keys case-insensitively and are filled together, so
            // each branch key always has a file list, a deleted-folder list and a modified-folder
            // list. A key with no files still produces a changeset.
            var changes = new Dictionary<string, List<IChangesetFile>>(StringComparer.OrdinalIgnoreCase);
            var deletedFolders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var modifiedFolders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            var nodesWithChanges = logEntryNode.SelectNodes("paths/path");

            if (nodesWithChanges == null)
            {
                return changesets;
            }

            // Each changed path either adds a file or folder under its matching branch key or,
            // when no branch matches, may find branches by listing the repository.
            foreach (XmlNode node in nodesWithChanges)
            {
                var kind = node.Attributes["kind"];
                var nodeKind = kind == null ? string.Empty : kind.Value;
                var path = node.InnerText;
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // Action codes are compared case-insensitively. A code other than d, m or a leaves
                // all three flags false, so a folder with such a code is not recorded as deleted
                // or modified.
                var action = node.Attributes["action"].Value;
                var isDelete = action.Equals("d", StringComparison.OrdinalIgnoreCase);
                var isModified = action.Equals("m", StringComparison.OrdinalIgnoreCase);
                var isAdded = action.Equals("a", StringComparison.OrdinalIgnoreCase);

                var fileName = PathUtilities.GetFileName(path);

                // Example of the guess: "/trunk/docs/" gives dir, "/trunk/lib.v2" gives file
                // because of the period, and "/trunk/Makefile" gives dir.
                if (string.IsNullOrEmpty(nodeKind))
                {
                    // kind is only in the 1.6 release, otherwise it always empty!
                    // http://subversion.tigris.org/issues/show_bug.cgi?id=3007
                    // so we just guess here whether it's a file or dir, using the trailing '/' if it's there, otherwise checking
                    // whether the path contains a period - if it does, we assume it's a file, otherwise, a folder.
                    if (path.EndsWith("/"))
                    {
                        nodeKind = "dir";
                    }
                    else if (fileName.Contains("."))
                    {
                        nodeKind = "file";
                    }
                    else
                    {
                        nodeKind = "dir";
                    }
                    Log.Write.Debug("SVN", "CreateBranchChangesets -> kind information is missing for path '{0}' in log entry - guessing that it is of kind '{1}'", path, nodeKind);
                }

                var isFile = nodeKind.Equals("file", StringComparison.OrdinalIgnoreCase);
                var isDir = nodeKind.Equals("dir", StringComparison.OrdinalIgnoreCase);

                // Folder paths get a trailing slash so a pattern ending in a delimiter can match
                // the branch folder itself as well as paths inside it.
                if (isDir)
                {
                    path = path.AddTrailingPathDelimiter("/");
                }
                // The default-branch regex is used when the caller marks the entry as belonging to
                // the default branch, and the general branch regex otherwise.
                var match = (isDefaultBranch ? _defaultBranchRegex : _branchRegex).Match(path);

                if (!match.Success)
                {
                    // A changed path that matches no branch is kept only when it is a folder that
                    // was copied or deleted, because only those can create or remove branches. All
                    // other unmatched paths are dropped by the continue below.
                    var copyFromPath = node.Attributes["copyfrom-path"];

                    if (isDir && (copyFromPath != null || isDelete))
                    {
                        // we are dealing with a possible new branch that does not match the pattern or that may have
                        // been deleted - find all available branches underneath the containing path
                        if (relativeUrl != null && relativeUrl.StartsWith(path))
                        {
                            // When the changed folder is the monitored relativeUrl or one of its
                            // parents, that URL gets an empty entry. It still yields a changeset,
                            // with no files and no folder lists.
                            if (!changes.ContainsKey(relativeUrl))
                            {
                                changes.Add(relativeUrl, new List<IChangesetFile>());
                            }
                            if (!deletedFolders.ContainsKey(relativeUrl))
                            {
                                deletedFolders.Add(relativeUrl, new List<string>());
                            }
                            if (!modifiedFolders.ContainsKey(relativeUrl))
                            {
                                modifiedFolders.Add(relativeUrl, new List<string>());
                            }
                        }
                        else
                        {
                            // A deleted folder no longer exists at the deleting revision, so the
                            // listing looks one revision earlier. For example, a delete at r120 is
                            // listed at r119.
                            var revisionForListing = revision;
                            if (isDelete)
                            {
                                revisionForListing--;
                            }

                            // Every branch found under the copied or deleted folder becomes its
                            // own key. This may call Subversion once per such folder in the entry.
                            var foldersMatchingPattern = GetFoldersUnderPathMatchingBranchPattern(workingDirectory, path, revisionForListing);
                            foreach (var folderMatchingPattern in foldersMatchingPattern)
                            {
                                if (!changes.ContainsKey(folderMatchingPattern))
                                {
                                    changes.Add(folderMatchingPattern, new List<IChangesetFile>());
                                }
                                if (!deletedFolders.ContainsKey(folderMatchingPattern))
                                {
                                    deletedFolders.Add(folderMatchingPattern, new List<string>());
                                }
                                if (!modifiedFolders.ContainsKey(folderMatchingPattern))
                                {
                                    modifiedFolders.Add(folderMatchingPattern, new List<string>());
                                }
                                // Each branch found is recorded under its own key as the deleted
                                // or modified folder, depending on whether the parent folder was
                                // deleted.
                                if (isDelete){
                                    deletedFolders[folderMatchingPattern].Add(folderMatchingPattern);
                                }
                                else {
                                    modifiedFolders[folderMatchingPattern].Add(folderMatchingPattern);
                                }
                            }
                        }
                    }
                    continue;
                }

                // Group 0 is the branch prefix. For example, if "/branches/b1/src/a.cs" matches
                // "/branches/b1/", that prefix becomes the key for this file.
                var key = match.Groups[0].Value;
                if (!changes.ContainsKey(key))
                {
                    changes.Add(key, new List<IChangesetFile>());
                }

                if (!deletedFolders.ContainsKey(key))
                {
                    deletedFolders.Add(key, new List<string>());
                }

                if (!modifiedFolders.ContainsKey(key))
                {
                    modifiedFolders.Add(key, new List<string>());
                }

                if (isFile)
                {
                    // The raw action code is turned into two representations, a change type and a
                    // repository action, which are both stored on the file.
                    var changeType = GetActionFromSubversionCode(action);
                    var repositoryAction = ParseSourceRepositoryAction(action);

                    // This prefix check is case-sensitive while the dictionary is not. A file is
                    // added only when its path begins with the key exactly, and it is stored
                    // relative to the branch, as "src/a.cs" in the example above.
                    if (path.StartsWith(key))
                    {
                        path = path.Substring(key.Length);
                        var fileDir = PathUtilities.GetDirectoryName(path);
                        // The file is created without a changeset, because the changeset for this
                        // branch is only built after all paths are read. The back-link is set
                        // further down.
                        var changeFile = _changesetFactory.CreateFile(null, workingDirectory, fileDir, fileName, date, revision.ToString(CultureInfo.CurrentCulture), repositoryAction, changeType, user);
                        changes[key].Add(changeFile);
                    }
                }
                else if (isDir)
                {
                    // Folders are recorded by their path as it appears in the log, without the
                    // trailing slash added earlier for matching.
                    var subPath = node.InnerText;
                    if (isDelete)
                    {
                        deletedFolders[key].Add(subPath);
                    }
                    else if (isModified || isAdded)
                    {
                        modifiedFolders[key].Add(subPath);
                    }
                }
            }
            // Create a changeset for each branch
            foreach (var kvpFolders in changes)
            {
                // Every branch changeset from one entry shares the same user, date, revision text
                // and comment. Only the branch and its file and folder lists differ.
                var cpath = kvpFolders.Key;
                var branch = CreateBranch(cpath);
                var changeset = _changesetFactory.Create(branch, user, date, revision.ToString(), comment, null);

                // HasFileCommits is set only when the branch received at least one file, so
                // folder-only or empty entries leave it at the factory default.
                if (kvpFolders.Value != null && kvpFolders.Value.Count > 0)
                {
                    changeset.AddFiles(kvpFolders.Value);
                    changeset.HasFileCommits = true;
                }

                // Files were created without an owner, so each one is pointed back at the
                // changeset that now holds it.
                foreach (var changesetFile in changeset.ChangesetFiles)
                {
                    changesetFile.Changeset = changeset;
                }
                // These lookups are expected to succeed, because every key in changes was given
                // entries in both folder dictionaries when it was added.
                if (deletedFolders.ContainsKey(cpath))
                {
                    changeset.DeletedFolders.AddRange(deletedFolders[cpath]);
                }

                if (modifiedFolders.ContainsKey(cpath))
                {
                    changeset.ModifiedFolders.AddRange(modifiedFolders[cpath]);
                }

                Log.Write.Debug("SVN", "CreateBranchChangesets -> Adding changeset for branch '{0}': {1}", relativeUrl, changeset.ToDetailedString());
                changesets.Add(changeset);
            }

            return changesets;
        }

        /// <summary>
        /// Builds the branch object from the full path and its display name. Only CreateChangeset
        /// passes true, so that the default branch keeps its full path as its name.
        /// </summary>
        private IRepositoryBranch CreateBranch(string fullBranchPath, bool isDefaultBranch = false)
        {
            string branchDisplayName = GetBranchDisplayName(fullBranchPath, isDefaultBranch);

            return _branchFactory.Create(fullBranchPath, branchDisplayName);
        }

        /// <summary>
        /// Instance form of the display-name rule that supplies this repository's branches root.
        /// </summary>
        private string GetBranchDisplayName(string fullBranchPath, bool isDefaultBranch = false)
        {
            return GetBranchDisplayName(fullBranchPath, _branchesPath, isDefaultBranch);
        }

        /// <summary>
        /// Example: with branchesPath "branches", "/branches/feature/x/" gives "feature/x", while
        /// "/trunk/" (outside the root) or any default branch gives its full path trimmed of
        /// slashes, such as "trunk".
        /// </summary>
        public static string GetBranchDisplayName(string fullBranchPath, string branchesPath, bool isDefaultBranch = false)
        {
            // Both delimiters are added so the prefix only matches whole path segments. For
            // example, "/branchesOld/" does not start with "/branches/".
            var adjustedPath = branchesPath.AddBothPathDelimiters("/");
            return (isDefaultBranch || !fullBranchPath.StartsWith(adjustedPath)) ? fullBranchPath.RemoveBothPathDelimiters("/") : fullBranchPath.Substring(adjustedPath.Length).RemoveBothPathDelimiters("/");
        }

        /// <summary>
        /// Always returns exactly one changeset on the default branch, even when the entry has no
        /// paths. This path is used both for default-branch commits and for externals.
        /// </summary>
        private IChangeset CreateChangeset(string workingDirectory, XmlNode logentryNode, DateTime date, int revision, string user, string comment, bool isExternal, string relativeUrl)
        {
            // The branch is built from _defaultBranch with the default flag set, so its display
            // name is the full default branch path.
            var defaultBranch = CreateBranch(_defaultBranch, true);

            var changeset = _changesetFactory.Create(defaultBranch, user, date, revision.ToString(), comment, null);

            // An entry without paths/path children returns the changeset with no files or folders.
            var nodesWithChanges = logentryNode.SelectNodes("paths/path");

            if (nodesWithChanges == null)
            {
                return changeset;
            }

            foreach (XmlNode node in nodesWithChanges)
            {
                var kind = node.Attributes["kind"];
                var nodeKind = kind == null ? string.Empty : kind.Value;
                   var path = node.InnerText;
                // Empty or whitespace-only paths are skipped.
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                var fileName = PathUtilities.GetFileName(path);

                // Example of the guess: "/trunk/docs/" gives dir, "/trunk/lib.v2" gives file
                // because of the period, and "/trunk/Makefile" gives dir.
                if (string.IsNullOrEmpty(nodeKind))
                {
                    // kind is only in the 1.6 release, otherwise it always empty!
                    // http://subversion.tigris.org/issues/show_bug.cgi?id=3007
                    // so we just guess here whether it's a file or dir, using the trailing '/' if it's there, otherwise checking
                    // whether the path contains a period - if it does, we assume it's a file, otherwise, a folder.
                    if (path.EndsWith("/"))
                    {
                        nodeKind = "dir";
                    }
                    else if (fileName.Contains("."))
                    {
                        nodeKind = "file";
                    }
                    else
                    {
                        nodeKind = "dir";
                    }
                    Log.Write.Debug("SVN", "CreateChangesets -> kind information is missing for path '{0}' in log entry - guessing that it is of kind '{1}'", path, nodeKind);
                }

                // For the default branch, files outside FullDefaultBranch are ignored and the rest
                // are made relative to it. For example, with "/trunk/", "/trunk/src/a.cs" becomes
                // "src/a.cs". External files keep their full path.
                if (nodeKind.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    if (!isExternal)
                    {
                        // This prefix check is case-sensitive and uses the current culture.
                        if (!path.StartsWith(FullDefaultBranch))
                        {
                            Log.Write.Debug("SVN", "CreateChangesets -> skipping file as path '{0}' does not start full default branch path '{1}'", path, FullDefaultBranch);
                            continue;
                        }
                        else {
                            path = path.Substring(FullDefaultBranch.Length);
                        }

                    }

                    // Only entries with a non-empty file name are added. An empty name would
                    // otherwise produce a file record with no name.
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        var changeType = GetActionFromSubversionCode(node.Attributes["action"].Value);
                        var repositoryAction = ParseSourceRepositoryAction(node.Attributes["action"].Value);

                        var fileDir = PathUtilities.GetDirectoryName(path);
                        // Unlike the branch builder, the file is linked to its changeset when it
                        // is created, because the changeset already exists.
                        var change = _changesetFactory.CreateFile(changeset, workingDirectory, fileDir, fileName, date, revision.ToString(CultureInfo.CurrentCulture), repositoryAction, changeType, user);
                        changeset.AddFile(change);
                        changeset.HasFileCommits = true;
                    }
                }
                else if (nodeKind.Equals("dir", StringComparison.OrdinalIgnoreCase))
                {
                    // The folder action is lowercased before comparing, so "D", "M" and "A" are
                    // matched as well. Any other code records nothing for the folder.
                    var action = node.Attributes["action"].Value;
                    action = action.ToLower();
                    if (action == "d")
                    {
                        changeset.DeletedFolders.Add(path);
                    }
                    else if (action == "m" || action == "a")
                    {
                        changeset.ModifiedFolders.Add(path);
                    }
                }
            }

            Log.Write.Debug("SVN", "CreateChangeset -> Returning changeset for {0} at '{1}': {2}", isExternal ? "external" : "default branch", relativeUrl, changeset.ToDetailedString());

            return changeset;
        }

        /// <summary>
        /// Reads the tag log with a forward-only reader, keeping the revision, author and date of
        /// the current logentry in local variables until its paths element is reached. Each path
        /// under paths is then offered to ParsePath, and accepted paths become tag records.
        /// </summary>
        private IList<ITagInfo> ParseLogOutputForTags(string logOutput)
        {
            var result = new List<ITagInfo>();

            try
            {
                // A streaming reader avoids loading the full log document, which can be long for a
                // tags folder with many copies.
                var reader = XmlReader.Create(new StringReader(logOutput));

                // Empty input returns an empty list without touching the XML further.
                if (reader.EOF)
                {
                    return result;
                }

                // Output with no logentry element at all also yields an empty list rather than an
                // error.
                if (!reader.ReadToDescendant("logentry"))
                {
                    return result;
                }

                // These values only fill the tag records if the author and date elements come
                // before paths within an entry. Otherwise the tags get the null or minimum
                // placeholders.
                string revision = null;
                string author = null;
                DateTime date = Constants.MinDateTimeUtc;

                while (!reader.EOF)
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            // The logentry element carries the revision as an attribute, so it is
                            // read without moving the reader.
                            case "logentry":
                                revision = reader.GetAttribute("revision");
                                break;
                            case "author":
                                // The author text is read as a string, and MoveToContent is a
                                // no-op here because the reader is already on the element.
                                reader.MoveToContent();
                                author = reader.ReadString();
                                break;
                            case "date":
                                reader.MoveToContent();
                                // The date is parsed as an XML date-time value. A malformed date
                                // raises an XmlException, which is rewrapped below.
                                date = reader.ReadElementContentAsDateTime();
                                break;

                            // Each path sibling is offered to ParsePath, which returns null for
                            // anything that is not a tag creation.
                            case "paths":
                                if (reader.ReadToDescendant("path"))
                                {
                                    do
                                    {
                                        var tag = ParsePath(reader, revision, author, date);
                                        if (tag != null)
                                        {
                                            result.Add(tag);
                                        }
                                    }
                                    while (reader.ReadToNextSibling("path"));
                                }

                                // The per-entry values are cleared after paths so a following
                                // entry never reuses another entry's revision, author or date.
                                revision = null;
                                author = null;
                                date = Constants.MinDateTimeUtc;
                            break;
                        }
                    }
                    reader.Read();
                }
            }
            catch (XmlException exception)
            {
                // The raw output is included both in the message and as the exception payload.
                throw new UnexpectedApplicationOutputException("Unexpected output received from Subversion when loading output from log: " + logOutput + ".", exception, logOutput);
            }

            return result;
        }

        /// <summary>
        /// Returns a tag record only for a folder added as a copy with a copyfrom revision and
        /// path, and located under FullTagsPath. Otherwise it returns null. The checks run in order
        /// and the first failure returns.
        /// </summary>
        private ITagInfo ParsePath(XmlReader xmlReader, string revision, string author, DateTime date)
        {
            // Paths of kind file are rejected, since a tag here is a folder. A missing kind
            // attribute does not reject the path.
            if (xmlReader.GetAttribute("kind") == "file")
            {
                // Tags are folders in SVN
                return null;
            }

            // Is always "a" for add the tag or the tag is not valid
            if (xmlReader.GetAttribute("action").ToLower() != "a")
            {
                return null;
            }

            // Is always available for a tag it seems
            var copyFromRevision = xmlReader.GetAttribute("copyfrom-rev");
            // Without a source revision the tag's reference hash could not be set, so the path is
            // rejected.
            if (string.IsNullOrWhiteSpace(copyFromRevision))
            {
                return null;
            }

            var copyFromPath = xmlReader.GetAttribute("copyfrom-path");
            if (string.IsNullOrWhiteSpace(copyFromPath))
            {
                return null;
            }

            var path = xmlReader.ReadString();
            // The tags root check ignores case. For example, with FullTagsPath "/tags/",
            // "/Tags/v1" is accepted and gets the name "v1".
            if (!path.StartsWith(FullTagsPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Everything after the tags root becomes the tag name, with no further trimming of
            // slashes.
            var name = path.SafeSubstring(FullTagsPath.Length);
            // The reader is moved past the closing path element and one node further before
            // looking for a message sibling.
            xmlReader.ReadEndElement();
            xmlReader.Read();

            var message = string.Empty;
            if (xmlReader.ReadToNextSibling("msg"))
            {
                message = xmlReader.ReadString();
            }

            // The log entry revision becomes the hash and the copy source becomes the reference.
            // GetAllTags later replaces ReferenceBranchPath with the matched branch and may
            // replace ReferenceHash with a later revision.
            var tagInfo = _tagInfoFactory.CreateTagInfo(name, ChangesetTagChangeType.Insert);
            tagInfo.Hash = revision;
            tagInfo.ReferenceHash = copyFromRevision;
            tagInfo.ReferenceBranchPath = copyFromPath;
            tagInfo.Message = message;
            tagInfo.Modified = date;
            tagInfo.TaggerName = author;
            return tagInfo;
        }

        /// <summary>
        /// Maps a tag's copy source to a configured branch. The general branch regex is tried
        /// first, then the default-branch regex. The text matched by the first regex that succeeds
        /// is returned, and an empty string means the source matched neither or was empty.
        /// </summary>
        private string CheckTagReferenceBranchPath(string referenceBranchPath)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(referenceBranchPath))
            {
                // The path is wrapped in slashes so patterns written with delimiters on both sides
                // can match. For example, "trunk" becomes "/trunk/".
                referenceBranchPath = referenceBranchPath.AddBothPathDelimiters("/");

                bool success = false;
                Match match = null;

                // First see if the tag is a branch in the repository

                if (_branchRegex != null)
                {
                    // Either regex field may be null, and that check is simply skipped. When both
                    // are null the result stays empty.
                    match = _branchRegex.Match(referenceBranchPath);
                    success = match.Success;
                }

                // Then see if the tag is the default branch in the repository

                if (!success)
                {
                    // The default branch is only tried when the general branch regex is null or
                    // did not match.
                    if (_defaultBranchRegex != null)
                    {
                        match = _defaultBranchRegex.Match(referenceBranchPath);
                        success = match.Success;
                    }
                }

                // The returned value is the matched text only, which can be shorter than the
                // source path when the regex matches a prefix of it.
                if (success &&  match != null)
                {
                    result = match.Groups[0].Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs a verbose XML log on tagsPath, stopping at copies, and returns tags that come from
        /// configured branches and whose folders still exist. Each kept tag costs one existence
        /// check and one latest-revision query. On an authentication failure it retries once with
        /// the credential setting inverted.
        /// </summary>
        public IList<ITagInfo> GetAllTags(string workingFolder, string tagsPath, bool allowRetry = true, bool useCredentials = true, bool retrying = false)
        {
            string message = retrying ? "Retrying getting a list of all tags" : "Getting a list of all tags";
            SetCurrentOperation(message, 1);

            // On the retry the credential choice is flipped. For example, a first attempt with
            // credentials is retried without them.
            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            // The arguments build one log command on tagsPath. The stop-on-copy option keeps the
            // log from following history past the copy that created each path.
            var arguments = new ProcessArguments();
            arguments.Add("log");
            AppendCommonArguments(arguments, null, useCredentials, false, tagsPath, true);
            arguments.Add("--verbose");
            arguments.Add("--xml");
            // Results are gathered here so the not-found handling below can return whatever has
            // been collected.
            arguments.Add("--stop-on-copy");
            IList<ITagInfo> result = new List<ITagInfo>();

            try
            {
                Log.Write.Debug("SVN", "GetAllTags -> RunProcess with args {0} and working folder {1}", arguments, workingFolder);
                // The whole log is parsed before any filtering. Parsing errors surface as
                // UnexpectedApplicationOutputException, which the ProcessException handler below
                // does not catch.
                var output = RunProcess(arguments, workingFolder);
                foreach (var tag in ParseLogOutputForTags(output))
                {
                    // ignore a tag with a non-matching reference url (it's probably in a different project)
                    string referenceBranchPath = CheckTagReferenceBranchPath(tag.ReferenceBranchPath);
                    // An empty result means the copy source matched no configured branch, and the
                    // tag is dropped.
                    if (!string.IsNullOrWhiteSpace(referenceBranchPath))
                    {
                        // The raw copy source is replaced by the matched branch text, which the
                        // revision lookup below then uses.
                        tag.ReferenceBranchPath = referenceBranchPath;

                        // The log output for tagging doesn't always show the correct revision for when the tag was created (see below).
                        // So we also have to check whether the tag folder actually exists at the moment.
                        if (TagFolderExists(workingFolder, tag.Name))
                        {
                            // A tag is kept only if both checks pass, the branch match and the
                            // current existence of its folder.
                            result.Add(tag);
                        }
                    }
                }

                // The log output for tagging doesn't always show the correct revision number where the tag was created,
                // so we have to do the more expensive query of getting the latest revision on the reference branch path.

                int total = result.Count;
                int current = 0;

                // This second pass runs only over the kept tags and reports progress as "n of
                // total" for each one.
                foreach (var tag in result)
                {
                    var referenceBranchPath = tag.ReferenceBranchPath;
                    var copyFromRevision = tag.ReferenceHash;
                    SetCurrentOperation(string.Format("Getting the latest revision on the branch '{0}' for tag '{1}' ({2} of {3})", referenceBranchPath, tag.Name, ++current, total), 1);
                    // The lookup is given the copyfrom revision. A result of -1 leaves
                    // ReferenceHash as that copyfrom revision.
                    int latestTargetRevision = SVNGetLatestRevision(workingFolder, referenceBranchPath, copyFromRevision);
                    if (latestTargetRevision > -1)
                    {
                        tag.ReferenceHash = latestTargetRevision.ToString();
                    }
                }
            }
            catch (ProcessException ex)
            {
                // Exit code 1 with E160013 in the message is treated as a missing tags folder.
                // Whatever has been collected so far is returned, which is empty when the log
                // command itself failed.
                if (ex.ExitCode == 1 && ex.Message.Contains("E160013"))
                {
                    // the tags directory doesn't exist on the server - just carry on.
                    return result;
                }

                // The process failure is turned into a typed Subversion exception, and
                // authentication failures get the retry below.
                var exception = HandleProcessException(ex);

                if (exception is SubversionAuthenticationException)
                {
                    Log.Write.Debug("SVN", "GetAllTags -> Caught SubversionAuthenticationException");
                    // A retry happens only on the first attempt and only when retrying is allowed.
                    // The recursive call passes retrying as true, so there is never a second
                    // retry.
                    if (!retrying & allowRetry)
                    {
                        try
                        {
                            // The retry passes the original credential setting, and the recursive
                            // call inverts it at the top.
                            return GetAllTags(workingFolder, tagsPath, true, useCredentials, true);
                        }
                        catch (Exception)
                        {
                            // If the retry that used credentials also fails, the retry's own
                            // exception is rethrown. If the failed retry was the one without
                            // credentials, the original exception is thrown below instead.
                            if (!useCredentials)
                            {
                                // sometimes this happens in Linux
                                throw;
                            }
                        }
                    }
                }

                // We log as SubversionException here because SubversionAuthenticationException is a subclass,
                // and parsing exceptions for tags should not be removed from the solution changeset exceptions
                Log.Write.Debug("SVN", "GetAllTags -> Caught SubversionException - message: {0} ", exception.Message);
                // Any other mapped exception, or an authentication failure that was not retried,
                // is thrown to the caller.
                throw exception;
            }

            return result;
        }
    }
}

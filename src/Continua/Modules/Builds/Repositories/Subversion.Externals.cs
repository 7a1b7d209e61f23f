/*
 * Collects the changesets that come from a Subversion repository's svn:externals definitions, and
 * records each external definition on changesets so that they carry their externals. The
 * `Subversion` part runs `svn log` against an external's own URL from the last stored revision. It
 * caches the results per branch, URL and revision, and relabels each changeset with the main
 * branch's revision and branch. The `SubversionExternal` type parses externals property text, in
 * XML or as plain lines, through `ParseXml`, `Parse` and `ParseLine`. It uses a lazily built
 * combined regex and expands relative URL forms (`^/`, `/`, `//`, `../`, `./`) against the
 * repository base URL. The instance cache `_externalChangesetCache` and the static `regEx` are the
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DriveInfo = System.IO.DriveInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;
namespace Continua.Modules.Builds.Repositories {
    internal sealed partial class Subversion {
        #region static fields

        private static readonly Regex hostRegex =
            new Regex(@"^svn\+ssh://(?<host>.*?)/(?<path>.*)$", RegexOptions.Compiled);

        /// <summary>
        /// Matches Subversion error lines that start with "svn:", optional spaces, then "E" and
        /// digits, such as "svn: E170000: ...".
        /// </summary>
        private static readonly Regex errorMessageRegex =
            new Regex(@"^svn:\s*E\d+", RegexOptions.Compiled);

        #endregion

        #region private methods

        /// <summary>
        /// Returns the changesets of one external that are newer than the last revision stored for
        /// it on this branch, relabelled as belonging to the main branch at
        /// mainBranchLatestRevision. It reads from `_externalChangesetCache` first and falls back
        /// to `RunSVNLog` on the external URL. As a side effect it pins an unpinned external in
        /// `externals` to the revision its changesets came from. Every cancellation point returns
        /// an empty list rather than a partial one.
        /// </summary>
        private List<IChangeset> GetNewChangesetsFromSingleExternal(string workingFolder,
                                                                    int mainBranchLatestRevision,
                                                                    List<SubversionExternal> externals,
                                                                    SubversionExternal external,
                                                                    string fullBranchPath,
                                                                    bool isDefaultBranch) {
            // Null, or an empty cached list, both mean "not resolved yet", and either case
            // triggers a fresh log query below.
            List<IChangeset> externalChangesets = null;

            //check if we need to cancel
            if (CheckForCancellation()) {
                //yes cancellation requested, stop
                return new List<IChangeset>();
            }

            //check the cache first for existing external changesets
            var externalKey = string.Format("{0}:{1}@{2}", fullBranchPath, external.ExternalUrl, external.Revision);
            // The first call only creates the dictionary, so the first lookup for any key always
            // goes to Subversion.
            if (_externalChangesetCache == null) {
                this._externalChangesetCache =
                    new Dictionary<string, List<IChangeset>>();
            }
            else if (this._externalChangesetCache.ContainsKey(externalKey)) {
                // The cached entries are cloned before use, because the loop below rewrites
                // comment, branch and revision on each changeset and must not alter what later
                // cache hits return.
                externalChangesets = this._externalChangesetCache[externalKey];
                externalChangesets =
                    externalChangesets.Select(x => x.Clone())
                                      .ToList(); //make a copy so that we dont modify the cache when we add externals
            }

            // if changesets are not in the cache
            if (externalChangesets == null || externalChangesets.Count < 1) {
                //get external last revision
                var lastExternalRevision = this.GetExternalLastRevision(fullBranchPath, external.ExternalUrl);
                //set the default start revision to the last known external revision
                int startRevision = lastExternalRevision;
                //set start revision to the requested revision only if it is not -1
                if (external.Revision != -1) {
                    //if last known revision is greater or equal to requested revision no further changesets are required
                    if (lastExternalRevision != -1 && external.Revision <= lastExternalRevision) {
                        //return empty list of changesets
                        return new List<IChangeset>();
                    }

                    // For a pinned external both start and end are its own revision, so the log
                    // covers that one revision. For example, with 120 stored, "-r 130" queries
                    // 130..130, while "-r 110" already returned empty above. An unpinned external
                    // (-1) starts from the stored revision.
                    startRevision = external.Revision;
                }

                int endRevision = external.Revision;

                //check if we are instructed to stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return new List<IChangeset>();
                }

                //determine if we need to use credentials for this external
                var useCredentialsForExternal = UseCredentialsForExternal(external.ExternalUrl);

                // check if external is a file
                var externalVerStr = external.Revision != -1 ? external.Revision.ToString() : "HEAD";
                // A file external needs different local folder handling, so it is detected first
                // against the pinned revision, or "HEAD" when unpinned.
                var extIsFile = false;
                try {
                    extIsFile = this.DoesSVNURLPointToAFile(external.ExternalUrl, externalVerStr,
                                                            useCredentialsForExternal, false);
                } catch (SubversionException e) {
                    // A Subversion failure here is logged and gives an empty result, so one
                    // unreachable external does not abort changeset detection for the others.
                    Log.Write.Error("SVN: GetNewChangesetsFromSingleExternal",
                                    "An error occurred while getting changesets for external with url '{0}' at revision '{1}' of repository at url '{2}'. Message: {3}",
                                    external.ExternalUrl, externalVerStr, this._repositoryURL, e.Message);
                    return new List<IChangeset>();
                }
                // create the external directory
                var localFull = PathUtilities.Combine(workingFolder, external.LocalPath);
                // A file external's local path names the file itself, so only its containing
                // folder can be created.
                if (extIsFile) {
                    //just create the parent folder
                    localFull = Path.GetDirectoryName(localFull);
                }

                // The local folder is created before the log query if it is missing.
                if (!Directory.Exists(localFull)) {
                    Directory.CreateDirectory(localFull);
                }

                //use the external repo url
                externalChangesets =
                    this.RunSVNLog(workingFolder, startRevision, endRevision,
                                   out var outputLastVCSRevision, null, true, repositoryBaseUrl: external.ExternalUrl,
                                   useCredentials: useCredentialsForExternal,
                                   isDefaultBranch: isDefaultBranch, isExternal: true).ToList();
                //check if we should stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return new List<IChangeset>();
                }

                // The stored last revision only moves forward; an equal or lower revision from
                // this query leaves the store unchanged.
                if (outputLastVCSRevision > lastExternalRevision) {
                    //store last revision in externals log
                    SubversionExternalStore.StoreExternalLastRevision(this._repositoryContext, external.ExternalUrl,
                                                                      fullBranchPath, outputLastVCSRevision);
                }
            }

            //check if we should stop
            if (CheckForCancellation()) {
                //yes cancellation requested, stop
                return new List<IChangeset>();
            }

            // Each changeset gets the full set of externals written into its ChangesetState, keyed
            // by each external's repository-relative local path. Only the external being processed
            // has its comment prefixed and its revision possibly pinned.
            foreach (var cs in externalChangesets) {
                foreach (var ext in externals) {
                    //check if we should stop
                    if (CheckForCancellation()) {
                        //yes cancellation requested, stop
                        return new List<IChangeset>();
                    }

                    // This is reference equality (no `==` overload is declared on
                    // `SubversionExternal`), so it matches only the very instance passed in as
                    // `external`.
                    if (ext == external) {
                        //retrieve VCS revision of external

                        var vcsRevision = cs.VCSRevision;
                        // An unpinned external is pinned to the revision of the first changeset
                        // processed, and later changesets leave it alone. The mutation is visible
                        // to the caller through the shared list, and `int.Parse` throws if
                        // VCSRevision is not numeric.
                        if (ext.Revision == -1) {
                            //update the requested revision'
                            ext.Revision = int.Parse(vcsRevision);
                        }

                        // The flag set at the end of this loop survives cloning into the cache, so
                        // changesets served from the cache are not prefixed twice. An example
                        // result is "[/lib@130]: fix build", capped at 10240 characters with an
                        // ellipsis.
                        if (!cs.IsInExternalChangesetsCache)
                            cs.Comment =
                                string.Format("[{0}@{1}]: {2}", ext.LocalPath, ext.Revision, cs.Comment)
                                      .Truncate(10240, "…");
                    }

                    // Indexer assignment overwrites, so two externals with the same relative local
                    // path leave only the last one's definition.
                    cs.ChangesetState[ext.LocalPathRelativeToRepository] =
                        ext.ToString();
                }

                //revert revision to that of main branch
                cs.VCSRevision = mainBranchLatestRevision.ToString();

                //check if we should stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return new List<IChangeset>();
                }

                //create the branch
                var branch = this.CreateBranch(fullBranchPath, isDefaultBranch);
                // Every external changeset is reassigned to the branch being scanned, so it
                // appears as a change on that branch rather than in the external's own repository.
                cs.Branch = branch;
                //revert revision to that of main branch
                cs.VCSRevision = mainBranchLatestRevision.ToString();
                // Marks the changeset as already prefixed and relabelled. Because clones carry
                // this flag, the comment prefix above is skipped on later cache hits.
                cs.IsInExternalChangesetsCache = true;
            }

            //store the external changesets in the cache
            if (!this._externalChangesetCache.ContainsKey(externalKey) || this._externalChangesetCache.Count < 1) {
                // An existing entry for the key is never replaced, so the first result stored for
                // a branch, URL and revision combination stays in the cache.
                this._externalChangesetCache[externalKey] =
                    externalChangesets.Select(x => x.Clone()).ToList(); //make a copy - avoid mutability
            }

            // The returned list is separate from the cached clones, so callers may mutate it
            // freely.
            return externalChangesets;
        }

        /// <summary>
        /// SVN log doesnt work well with external so we default by listing the externals manually
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="changeset"></param>
        /// <param name="isTag">should be set to true if the changeset belongs to a SVN tag</param>
        private void AddExternalsToChangesetState(string workingFolder,
                                                  IChangeset changeset,
                                                  bool isTag) {
            // Without a branch there is no path to look externals up under, so the changeset is
            // left unchanged.
            if (changeset == null || changeset.Branch == null) {
                return;
            }

            Log.Write.Debug("SVN",
                            "AddExternalsToChangesetState -> Adding externals to changeset with revision '{0}' for repository with working folder at '{1}'",
                            changeset.VCSRevision, workingFolder);
            // The stored externals are looked up by the URI-escaped branch path, matching the
            // escaped folder comparisons below.
            var fullExternalsPath = changeset.Branch.Path;
            var fullExternalsPathEscaped = Uri.EscapeUriString(fullExternalsPath);

            // list of known externals for the current repository folder will include the stored externals

            SetCurrentOperation("Adding externals to revision '" + changeset.VCSRevision + "' on branch: " + fullExternalsPath, 1);
            string repoExternalsFolder = this.BuildRepoURL();
            // Starts from the externals remembered for this branch from earlier changesets;
            // modified and deleted folders then adjust that list.
            List<SubversionExternal> externals =
                SubversionExternalStore.GetStoredFolderExternals(this._repositoryContext, repoExternalsFolder,
                                                                 fullExternalsPathEscaped, fullExternalsPathEscaped,
                                                                 _repositoryName);

            Log.Write.Debug("SVN",
                            "AddExternalsToChangesetState -> Got list of '{0}' stored externals for branch path '{1}' of repository with base url '{2}' and working folder at '{3}'",
                            externals.Count, fullExternalsPath, repoExternalsFolder, workingFolder);
            // For tags the stored list is used as-is and the store is not updated; only real
            // branches refresh stored externals.
            if (!isTag) {
                //if this is a real branch (not a tag)
                //merge with existing externals from folders then
                //update stored externals
                //check if we are instructed to stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return;
                }

                // For each modified folder, the stored externals defined on that folder are
                // replaced with ones read fresh at this changeset's revision. For example, a
                // change to "/trunk/" drops the old definitions for "/trunk/" and adds whatever
                // `SVNGetExternals` now reports there.
                if (changeset.ModifiedFolders != null) {
                    foreach (var modifiedFolder in changeset.ModifiedFolders) {
                        if (modifiedFolder != null) {
                            // Trailing delimiters are removed on both sides so that "/trunk/" and
                            // "/trunk" compare equal; the comparison ignores case.
                            var normalisedModifiedFolder =
                                Uri.EscapeUriString(modifiedFolder.RemoveTrailingPathDelimiter());
                            // remove all previously stored externals from stored list where the same folder
                            externals.RemoveAll(
                                external =>
                                    external?.RepositoryRelativeFolder == null || external.RepositoryRelativeFolder
                                                                                           .RemoveTrailingPathDelimiter()
                                                                                           .Equals(
                                                                                               normalisedModifiedFolder,
                                                                                               StringComparison
                                                                                                   .OrdinalIgnoreCase));

                            SetCurrentOperation("Getting list of externals for modified folder: " + modifiedFolder,
                                                1);
                            Log.Write.Debug("SVN",
                                            "AddExternalsToChangesetState -> Getting externals for modified folder '{0}' in changeset with revision '{1}' for repository with working folder at '{2}'",
                                            normalisedModifiedFolder, changeset.VCSRevision, workingFolder);
                            // The revision comes from the changeset, and `int.Parse` throws if
                            // VCSRevision is not a plain number.
                            var modifiedFolderExternals = this.SVNGetExternals(workingFolder,
                                                                               fullExternalsPathEscaped,
                                                                               normalisedModifiedFolder,
                                                                               int.Parse(changeset.VCSRevision),
                                                                               false, true, true, false);
                            Log.Write.Debug("SVN",
                                            "AddExternalsToChangesetState -> Got {0} externals for modified folder '{1}' in changeset with revision '{2}' for repository with working folder at '{3}'",
                                            modifiedFolderExternals.Count, normalisedModifiedFolder,
                                            changeset.VCSRevision, workingFolder);
                            externals.AddRange(modifiedFolderExternals);

                            //check if we are instructed to stop
                            if (CheckForCancellation()) {
                                //yes cancellation requested, stop
                                return;
                            }
                        }
                    }
                }

                // remove all previously stored externals from stored list where the folder is deleted
                if (changeset.DeletedFolders != null) {
                    // A deleted folder can no longer define externals, so its stored definitions
                    // are dropped without a fresh query.
                    foreach (var deletedFolder in changeset.DeletedFolders) {
                        if (deletedFolder != null) {
                            var normalisedDeletedFolder = Uri.EscapeUriString(deletedFolder.RemoveTrailingPathDelimiter());
                            Log.Write.Debug("SVN",
                                            "AddExternalsToChangesetState -> Removing externals for deleted folder '{0}' in changeset with revision '{1}' for repository with working folder at '{2}'",
                                            normalisedDeletedFolder, changeset.VCSRevision, workingFolder);
                            externals.RemoveAll(
                                external =>
                                    external?.RepositoryRelativeFolder == null || external.RepositoryRelativeFolder
                                                                                           .RemoveTrailingPathDelimiter()
                                                                                           .Equals(
                                                                                               normalisedDeletedFolder,
                                                                                               StringComparison
                                                                                                   .OrdinalIgnoreCase));
                        }
                    }
                }

                Log.Write.Debug("SVN",
                                "AddExternalsToChangesetState -> Removing duplicates from {0} externals for changeset with revision '{1}' for repository with working folder at '{2}'",
                                externals.Count, changeset.VCSRevision, workingFolder);
                // Merging stored and freshly read externals can list the same definition twice, so
                // duplicates are removed before storing and before the ChangesetState keys are
                // written.
                externals = SubversionExternalStore.RemoveDuplicateExternals(externals);
                Log.Write.Debug("SVN",
                                "AddExternalsToChangesetState -> There are {0} externals for changeset with revision '{1}' for repository with working folder at '{2}'",
                                externals.Count,
                                changeset.VCSRevision, workingFolder);

                //check if we are instructed to stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return;
                }

                // store the current externals
                SubversionExternalStore.StoreFolderExternals(this._repositoryContext, fullExternalsPath, externals);
            }

            // Each remaining external is written into ChangesetState with `Add` rather than the
            // indexer, keyed by its repository-relative local path, with its `ToString` definition
            // as the value.
            foreach (var external in externals) {
                //check if we are instructed to stop
                if (CheckForCancellation()) {
                    //yes cancellation requested, stop
                    return;
                }

                Log.Write.Debug("SVN",
                                "AddExternalsToChangesetState -> Adding external '{0}' with local path relative to repository '{1}' to changeset with revision '{2}' for repository with working folder at '{3}'",
                                external, external.LocalPathRelativeToRepository,
                                changeset.VCSRevision, workingFolder);

                changeset.ChangesetState.Add(external.LocalPathRelativeToRepository,
                                             external.ToString());
            }
        }

        #endregion

        #region nested types

        /// <summary>
        /// A plain mutable holder for a folder path with its depth and a match count.
        /// </summary>
        private class SearchFolder {
            public string Path { get; set; }

            public int Depth { get; set; }

            public int MatchCount { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// One parsed svn:externals definition: the external URL, an optional pinned revision, the
    /// local path, and the repository folder that defines it. Instances come only from `ParseLine`,
    /// and `Revision` is the only member with a public setter.
    /// </summary>
    public class SubversionExternal {
        /// <summary>
        /// Optional "folder - " prefix, with the folder optionally quoted and free of whitespace.
        /// It mirrors the prefix that `ToString` writes, so "/trunk/ - ^/lib lib" captures
        /// repoFolder "/trunk/".
        /// </summary>
        private const string repositoryFolderPattern = @"(['\""]?(?<repoFolder>[^\s""']+)['\""]?\s+\-\s+)?";
        /// <summary>
        /// An operative revision such as "-r 130" or "-r130"; it shares the group name "revision"
        /// with the peg form.
        /// </summary>
        private const string revisionPattern = @"-r\s*(?<revision>\d+)";
        private const string pegRevisionPattern = @"@(?<revision>\d+)";
        /// <summary>
        /// Absolute URL schemes accepted: http, https, file, svn and svn+ssh.
        /// </summary>
        private const string schemePattern = @"(https*|file|svn|svn\+ssh)://";
        /// <summary>
        /// Greedy, so the local path takes everything to the end of the line, including spaces.
        /// </summary>
        private const string localPathPattern = "(?<localpath>.*)";
        private const string spacePattern = @"\s+";
        private const string startPattern = "^";
        private const string endPattern = "$";
        private const string optionalQuotePattern = @"['""]?";
        /// <summary>
        /// Built once on first use by `BuildRegEx`, then reused by every later `ParseLine` call.
        /// </summary>
        private static Regex regEx = null;

        #region constructors

        /// <summary>
        /// Stores the values exactly as `ParseLine` cleaned them; no validation happens here.
        /// </summary>
        private SubversionExternal(int revision, string url, string localpath, string repositoryFolder,
                                   string repositoryBaseUrl) {
            this.Revision = revision;
            this.ExternalUrl = url;
            this.LocalPath = localpath;
            this.RepositoryRelativeFolder = repositoryFolder;
            this.RepositoryBaseUrl = repositoryBaseUrl;
        }

        #endregion

        #region private static methods
        private static Regex BuildRegEx() {
            if (regEx != null) {
                return regEx;
            }

            // Only the reversed (path-first) forms use this, so those forms accept only absolute
            // URLs.
            var noQuoteUrlPattern = schemePattern + @"[^\s""']+";
            var absoluteUrlPattern = optionalQuotePattern + $"(?<url>{noQuoteUrlPattern})" + optionalQuotePattern;
            var oneOrTwoDotsUrlPattern = @"\.{1,2}/";
            var forwardSlashUrlPattern = @"/";
            var caretUrlPattern = @"\^/";
            // Relative forms begin with "./" or "../", "^/", or "/"; the "/" branch also covers
            // "//" scheme-relative URLs.
            var relativeUrlPattern = @"((https*|file|svn|svn\+ssh)://|" + oneOrTwoDotsUrlPattern + "|" + caretUrlPattern + "|" + forwardSlashUrlPattern + @")[^\s""']+";
            var quotedUrlPattern = $"(?<url>{relativeUrlPattern})";
            var urlPattern = optionalQuotePattern + quotedUrlPattern + optionalQuotePattern;
            // Backtracking lets the URL group give back "@130" so the peg group can capture it, as
            // in "^/lib@130 lib".
            var pegUrlPattern = optionalQuotePattern + quotedUrlPattern + pegRevisionPattern + @"['""]?";

            // These cover the URL-first forms: plain "url path", pinned "-r N url path", and peg
            // "url@N path", each with the optional folder prefix.
            var patternNoRevision = startPattern + repositoryFolderPattern + urlPattern +
                                    spacePattern + localPathPattern + endPattern;
            var patternFixedRevision = startPattern + repositoryFolderPattern + revisionPattern + spacePattern + urlPattern +
                                       spacePattern + localPathPattern + endPattern;
            var patternPegRevision = startPattern + repositoryFolderPattern + pegUrlPattern +
                                     spacePattern + localPathPattern + endPattern;

            //path at start
            var reversedPatternNoRevision = startPattern + repositoryFolderPattern + localPathPattern + spacePattern +
                                            absoluteUrlPattern + endPattern;
            //path at start with fixed revision
            var reversedPatternFixedRevision = startPattern + repositoryFolderPattern + localPathPattern + spacePattern + revisionPattern + spacePattern +
                                               absoluteUrlPattern + endPattern;

            // IgnoreCase lets schemes and "-R" match in any case.
            regEx = new Regex(patternPegRevision + "|" + patternFixedRevision + "|" + patternNoRevision + "|" + reversedPatternFixedRevision + "|" + reversedPatternNoRevision, RegexOptions.IgnoreCase);
            return regEx;
        }
        /// <summary>
        /// Expects an XML document of properties/target elements, each with a path attribute and
        /// one or more property children. Each property's text is parsed line by line, with the
        /// target's path as the defining folder. Targets missing attributes, a path or properties
        /// are skipped, and only malformed XML throws.
        /// </summary>
        public static List<SubversionExternal>
            ParseXml(string output, string repoUrl, string repositoryBranchUrl, string repositoryRelativeUrl, Guid repositoryId, string repositoryName) {
            Log.Write.Debug("SubversionExternal", "Parse -> Start. repoUrl: {0} output: {1}", repoUrl, output);
            var list = new List<SubversionExternal>();
            var reader = new XmlDocument();
            XmlNodeList targetNodes;
            try {
                // Malformed XML is reported with an `UnexpectedApplicationOutputException`
                // carrying the raw output, so the caller can see what the command printed.
                reader.Load(new StringReader(output));
            } catch (XmlException e) {
                Log.Write.Debug("SubversionExternal", "Parse -> Throwing exception while loading XML doc: {0}.", e.Message);
                throw new UnexpectedApplicationOutputException("Unexpected output received from Subversion", e, output);
            }

            // A relative path from the document node, so it only finds targets under a root
            // element named "properties".
            targetNodes = reader.SelectNodes("properties/target");
            if (targetNodes == null || targetNodes.Count < 1) {
                Log.Write.Debug("SubversionExternal", "Parse -> no target nodes found in XML doc");
                return list;
            }

            Log.Write.Debug("SubversionExternal", "Parse -> {0} target nodes found in XML doc", targetNodes.Count);

            foreach (var item in targetNodes) {
                if (!(item is XmlNode target)) {
                    continue;
                }

                if (target.Attributes == null) {
                    Log.Write.Debug("SubversionExternal", "Parse -> skipping target as attributes are missing");
                    continue;
                }

                // get the target path attribute value
                var pathAttribute = target.Attributes["path"];
                if (pathAttribute == null) {
                    Log.Write.Debug("SubversionExternal", "Parse -> skipping target as path attribute is missing");
                    continue;
                }

                var repoTargetFolder = pathAttribute.Value;
                // get the externals property node
                var externalsPropertyNodes = target.SelectNodes("property");
                if (externalsPropertyNodes == null || externalsPropertyNodes.Count < 1) {
                    Log.Write.Debug("SubversionExternal", "Parse -> skipping target as no property nodes found");
                    continue;
                }

                // parse
                foreach (var propertyNode in externalsPropertyNodes) {
                    // The target path passed here overrides any "folder - " prefix inside the
                    // property text.
                    if (propertyNode is XmlNode f) {
                        var externalsForFolder = Parse(f.InnerText, repoUrl, repositoryBranchUrl,
                                                       repositoryRelativeUrl, repositoryId, repositoryName,
                                                       repoTargetFolder);
                        list.AddRange(externalsForFolder);
                    }
                }
            }

            return list;
        }
        /// <summary>
        /// Splits the property text on "\n" and "\r" with empty entries removed, so CRLF, LF and
        /// blank lines all produce only real lines. A line `ParseLine` cannot parse is logged as a
        /// warning and skipped, never thrown.
        /// </summary>
        public static List<SubversionExternal>
            Parse(string externalPropertyText, string repoUrl, string repoBranchFolder, string repositoryRelativeUrl, Guid repositoryId, string repositoryName, string targetPath = null) {
            var list = new List<SubversionExternal>();

            // The warning names the repository with a link built from its id and name, or "-" when
            // the id is empty.
            var repoLink = repositoryId.IsEmpty() ? "-" : Link.Tag(2002, repositoryId, repositoryName);
            foreach (var extInfo in externalPropertyText.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)) {
                Log.Write.Debug("SVN", "Externals.Parse -> Parsing line: {0}", extInfo);
                var extInfo2 = ParseLine(extInfo, repoUrl, repoBranchFolder, repositoryRelativeUrl, repositoryName, out var errorMessage, repoFolder: targetPath);
                if (extInfo2 == null) {
                    var errorMessageOnFailedToAddExternal =
                        $"Ignoring an external on relative folder '{repositoryRelativeUrl}' for repository {repoLink}. Reason: {errorMessage} ";
                    Log.Write.Warning("Subversion", errorMessageOnFailedToAddExternal);
                    continue;
                }

                list.Add(extInfo2);
            }

            Log.Write.Debug("SVN", "Externals.Parse -> End");
            return list;
        }
        private static string ExpandRelativeExternalUrl(string repositoryBaseUrl, string relativeFolder,
                                                        string relativeExternalUrl, string repositoryName) {
            try {
                var expandedRepositoryFolderUrl = repositoryBaseUrl.AddTrailingPathDelimiter("/") +
                                                  relativeFolder.RemoveLeadingPathDelimiter("/");
                if (!Uri.TryCreate(expandedRepositoryFolderUrl, UriKind.Absolute, out var expandedRepoFolderUri)) {
                    Log.Write.Error("Subversion External",
                                    $"The repository folder url '{expandedRepositoryFolderUrl}' for repository '{repositoryName}' is invalid");
                    return relativeExternalUrl;
                }

                string restSegmentUrl = null;

                // "//host/path" keeps only the base scheme, so the remainder supplies the host.
                // Setting `restSegmentUrl` here skips the "../" handling below.
                if (relativeExternalUrl.StartsWith("//")) {
                    //the next bit is the scheme part
                    relativeExternalUrl = relativeExternalUrl.Substring(2);
                    //with the rest we only use the scheme part of the repo's base url
                    restSegmentUrl = expandedRepoFolderUri.GetLeftPart(UriPartial.Scheme);
                }
                else if (relativeExternalUrl.StartsWith("/")) {
                    //ignore the first character
                    relativeExternalUrl = relativeExternalUrl.Substring(1);
                    //with the rest we only use the authority part of the repo's base url
                    if (expandedRepoFolderUri.IsFile) {
                        //but if the base is a file then we only use the drive name
                        var drv = new DriveInfo(expandedRepoFolderUri.LocalPath);
                        if (!Uri.TryCreate(drv.Name, UriKind.Absolute, out expandedRepoFolderUri)) {
                            Log.Write.Error("Subversion External",
                                            $"The repository drive url '{drv.Name}' for repository '{repositoryName}' is invalid.");
                            return relativeExternalUrl;
                        }
                    }
                    else {
                        var authority = expandedRepoFolderUri.GetLeftPart(UriPartial.Authority);
                        if (!Uri.TryCreate(authority, UriKind.Absolute, out expandedRepoFolderUri)) {
                            Log.Write.Error("Subversion External",
                                            $"The authority {authority} of repository folder url '{expandedRepositoryFolderUrl}' for repository '{repositoryName}' is invalid.");
                            return relativeExternalUrl;
                        }
                    }
                }
                else if (relativeExternalUrl.StartsWith("^")) {
                    //with the rest we only use the repository base url
                    if (!Uri.TryCreate(repositoryBaseUrl, UriKind.Absolute, out expandedRepoFolderUri)) {
                        Log.Write.Error("Subversion External",
                                        $"The repository base url '{repositoryBaseUrl}' for repository '{repositoryName}' is invalid.");
                        return relativeExternalUrl;
                    }

                    //if the next characters are '^/' then ignore both characters,
                    //otherwise just the '^' caret character
                    relativeExternalUrl = relativeExternalUrl.StartsWith("^/") ? relativeExternalUrl.Substring(2) : relativeExternalUrl.Substring(1);
                }

                if (restSegmentUrl == null) {
                    //process remaining '../' and './' patterns
                    while (relativeExternalUrl.StartsWith("./")) {
                        relativeExternalUrl = relativeExternalUrl.Substring(2);
                    }

                    // Each "../" drops one trailing segment. A file URL keeps at least its root
                    // and drive segments, and other URLs keep the root "/". Once the limit is hit,
                    // further "../" are still consumed but no longer move up.
                    while (relativeExternalUrl.StartsWith("../")) {
                        relativeExternalUrl = relativeExternalUrl.Substring(3);
                        //check for lost parent path
                        if (expandedRepoFolderUri.Segments.Length > 2 ||
                            (expandedRepoFolderUri.Scheme.ToLower() != "file" &&
                             expandedRepoFolderUri.Segments.Length > 1)) {
                            //means we are still good to go back to the parent folder
                            var expandedRepoFolderUrlStr = expandedRepoFolderUri.AbsoluteUri;
                            expandedRepoFolderUrlStr = expandedRepoFolderUrlStr.Remove(
                                expandedRepoFolderUrlStr.Length - expandedRepoFolderUri.Segments.Last().Length);
                            if (!Uri.TryCreate(expandedRepoFolderUrlStr, UriKind.Absolute, out expandedRepoFolderUri)) {
                                Log.Write.Error("Subversion External",
                                                $"The repository folder parent url '{expandedRepoFolderUrlStr}' for repository '{repositoryName}' is invalid.");
                                return relativeExternalUrl;
                            }
                        }
                    }

                    restSegmentUrl = expandedRepoFolderUri.AbsoluteUri;
                }

                // A leading delimiter on the remainder is removed and a trailing one is added to
                // the base, so exactly one "/" joins the two parts.
                var expandedExternalUrl = restSegmentUrl.AddTrailingPathDelimiter("/") +
                                          relativeExternalUrl.RemoveLeadingPathDelimiter();
                if (!Uri.TryCreate(expandedExternalUrl, UriKind.Absolute, out var expandedExternalUri)) {
                    Log.Write.Error("Subversion External",
                                    $"The full expanded external url '{expandedExternalUrl}' for repository '{repositoryName}' is invalid.");
                    return relativeExternalUrl;
                }

                return expandedExternalUri.AbsoluteUri;
            }
            catch (Exception ex) {
                Log.Write.Error("Subversion External",
                                $"An error occurred while expanding relative external url '{relativeExternalUrl}' for repository '{repositoryName}': {ex.ToDetailedString()}");
                return relativeExternalUrl;
            }
        }
        /// <summary>
        /// Parses one externals line into a `SubversionExternal`, or returns null with errorMessage
        /// set. The defining folder is made relative to the base URL and must not stay absolute.
        /// The external URL is expanded when relative or moved to the base's scheme and port when
        /// on the same host, and a relative or absolute local path must resolve under the branch
        /// folder.
        /// </summary>
        public static SubversionExternal ParseLine(string line, string repositoryBaseUrl, string repositoryBranchFolder, string repositoryRelativeUrl, string repositoryName, out string errorMessage, string repoFolder = null) {
            errorMessage = null;
            repositoryBaseUrl = repositoryBaseUrl.Replace("|", ":");
            repositoryBaseUrl = Uri.EscapeUriString(repositoryBaseUrl);
            repositoryRelativeUrl = Uri.EscapeUriString(repositoryRelativeUrl);

            var match = BuildRegEx().Match(line);

            if (!match.Success) {
                errorMessage = "A line in externals was not parsable : " + line;
                return null;
            }

            // With no "-r" or peg revision the group is empty and the revision is -1, meaning
            // unpinned; `GetNewChangesetsFromSingleExternal` treats -1 as "HEAD".
            if (!int.TryParse(match.Groups["revision"].Value, out var defaultRevision)) {
                defaultRevision = -1;
            }

            var externalLocalPath = match.Groups["localpath"].Value;
            // Folder precedence: the explicit targetPath first, then the line's "folder - "
            // prefix, then repositoryRelativeUrl.
            if (repoFolder == null) {
                repoFolder = match.Groups["repoFolder"]?.Value;
            }

            if (string.IsNullOrWhiteSpace(repoFolder)) {
                repoFolder = repositoryRelativeUrl;
            }

            if (!Uri.TryCreate(repositoryBaseUrl, UriKind.Absolute, out var repositoryBaseUri)) {
                errorMessage = "Repository base url is invalid: '" + repositoryBaseUrl + "'";
                return null;
            }

            if (repoFolder.StartsWith(repositoryBaseUrl, StringComparison.OrdinalIgnoreCase)) {
                // repo folder target path is under repository base Url
                repoFolder = repoFolder.Substring(repositoryBaseUrl.Length);
            }
            else if (repoFolder.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                     repositoryBaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                // repo folder target path is absolute and there is a chance the host exists under a different schema
                if (!Uri.TryCreate(repoFolder, UriKind.Absolute, out var repoFolderUri)) {
                    errorMessage = "External target folder '" + repoFolder + "' is invalid";
                    return null;
                }

                if (repoFolderUri.Host.Equals(repositoryBaseUri.Host, StringComparison.OrdinalIgnoreCase)) {
                    repoFolder = repoFolderUri.PathAndQuery;
                }
            }

            // A folder that still carries a scheme lies on another server or repository, so the
            // line is rejected.
            if (schemeRegEx.Match(repoFolder).Success) {
                errorMessage = "External target folder '" + repoFolder + "' is not under repository folder '" +
                               repositoryBaseUrl + "'";
                return null;
            }

            // Forces a leading and trailing "/", for example "trunk" to "/trunk/", which later
            // joins and prefix checks rely on.
            repoFolder = repoFolder.AddBothPathDelimiters("/");

            //clean local path
            externalLocalPath = externalLocalPath.Replace("\\\"", "{quote}");
            externalLocalPath = externalLocalPath.Replace("'", string.Empty);
            externalLocalPath = externalLocalPath.Replace("\"", string.Empty);
            externalLocalPath = externalLocalPath.Replace("{quote}", "\"");
            externalLocalPath = externalLocalPath.Replace("\\ ", " ");
            //clean external url
            var externalUrl = match.Groups["url"].Value;
            externalUrl = externalUrl.Replace("|", ":");
            // A trailing "@digits" is split off as a peg revision, so "^/lib@130" gives URL
            // "^/lib". An explicit "-r" revision parsed earlier keeps priority over it.
            var atSymIndex = externalUrl.LastIndexOf("@");
            if (atSymIndex > -1) {
                //proper peg revisions will end with @ sign followed by all numbers
                var reg = new Regex(@"@\d+$", RegexOptions.IgnoreCase);
                if (reg.IsMatch(externalUrl)) {
                    var pegRevisionText = externalUrl.Substring(atSymIndex + 1);
                    externalUrl = externalUrl.Substring(0, atSymIndex);
                    //if peg revision has not been specified elsewhere the last @sign revision will be used
                    if (defaultRevision == -1 && !int.TryParse(pegRevisionText, out defaultRevision)
                    ) {
                        defaultRevision = -1;
                    }
                }
            }

            // The relative URL forms are expanded against the defining folder computed above, not
            // against the branch.
            if (externalUrl.StartsWith("/") || externalUrl.StartsWith("^") || externalUrl.StartsWith("../") || externalUrl.StartsWith("./")) {
                externalUrl = ExpandRelativeExternalUrl(repositoryBaseUrl, repoFolder, externalUrl, repositoryName);
            }
            else if (externalUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                     repositoryBaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                // repo external Url is absolute and there is a chance the host exists under a different schema
                if (!Uri.TryCreate(externalUrl, UriKind.Absolute, out var externalUri)) {
                    errorMessage = "External url is invalid: '" + repoFolder + "'";
                    return null;
                }

                if (externalUri.Host.Equals(repositoryBaseUri.Host, StringComparison.OrdinalIgnoreCase)) {
                    externalUrl = new UriBuilder(externalUrl) {
                        Host = repositoryBaseUri.Host,
                        Scheme = repositoryBaseUri.Scheme,
                        Port = repositoryBaseUri.IsDefaultPort ? -1 : repositoryBaseUri.Port
                    }.ToString();
                }
            }


            // Used only to check that a relative or absolute local path stays inside the branch
            // being built.
            var repositoryBranchFolderUrl = repositoryBaseUrl.AddTrailingPathDelimiter("/") + repositoryBranchFolder.RemoveLeadingPathDelimiter("/");
            // normalize the path - for windows based servers
            externalLocalPath = externalLocalPath.Replace("\\", "/");

            // A relative local path is expanded like a URL and must start with the branch folder
            // URL. The base URL plus repositoryRelativeUrl is then cut off the front, leaving a
            // path inside the working copy.
            if (externalLocalPath.StartsWith("/") || externalLocalPath.StartsWith("^") || externalLocalPath.StartsWith("../") || externalLocalPath.StartsWith("./")) {
                var expandedExternalPath =
                    ExpandRelativeExternalUrl(repositoryBaseUrl, repoFolder, externalLocalPath, repositoryName);
                if (!expandedExternalPath
                    .StartsWith(repositoryBranchFolderUrl, StringComparison.OrdinalIgnoreCase)) {
                    errorMessage = "External local path '" + expandedExternalPath +
                                   "' is not under current repository branch folder '" +
                                   repositoryBranchFolderUrl + "'";
                    return null;
                }

                var repositoryBaseUrlExtended = repositoryBaseUrl.AddTrailingPathDelimiter("/") +
                                                repositoryRelativeUrl.RemoveLeadingPathDelimiter("/");
                externalLocalPath = expandedExternalPath.Substring(repositoryBaseUrlExtended.Length);
            }
            else if (externalLocalPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                     repositoryBaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                // local path is absolute and there is a chance the host exists under a different schema
                if (!Uri.TryCreate(externalLocalPath, UriKind.Absolute, out var externalLocalPathUri)) {
                    errorMessage = "External local path is invalid: '" + externalLocalPath + "'";
                    return null;
                }

                if (!externalLocalPathUri.Host.Equals(repositoryBaseUri.Host, StringComparison.OrdinalIgnoreCase) ||
                    !repositoryBaseUri.PathAndQuery.StartsWith(repositoryBranchFolder.AddBothPathDelimiters("/"),
                                                               StringComparison.OrdinalIgnoreCase)) {
                    errorMessage = "External local path '" + externalLocalPath +
                                   "' is not under current repository branch folder '" +
                                   repositoryBranchFolderUrl + "'";
                    return null;
                }

                externalLocalPath = new UriBuilder(externalLocalPath) {
                    Host = repositoryBaseUri.Host,
                    Scheme = repositoryBaseUri.Scheme,
                    Port = repositoryBaseUri.IsDefaultPort ? -1 : repositoryBaseUri.Port
                }.ToString();
            }

            // Trimming removes spaces around the URL and path, which the greedy local path pattern
            // can leave at the end.
            return new SubversionExternal(defaultRevision, externalUrl.Trim(), externalLocalPath.Trim(),
                                          repoFolder, repositoryBaseUrl);
        }

        #endregion

        #region properties

        /// <summary>
        /// -1 means unpinned. The public setter lets `GetNewChangesetsFromSingleExternal` pin the
        /// external to the revision of its first changeset.
        /// </summary>
        public int Revision { get; set; }

        public string ExternalUrl { get; }

        /// <summary>
        /// the branch relative folder of the target repository without base url. 
        /// Repository targeted url can be obtained by concatenating the repos base url property with this one
        /// </summary>
        public string RepositoryRelativeFolder { get; private set; }

        public string RepositoryBaseUrl { get; }

        /// <summary>
        /// Local path of external is relative to the branch on which this external is defined including a leading slash character
        /// </summary>
        public string LocalPath { get; private set; }

        public string RepositoryFolderUrl {
            get {
                if (string.IsNullOrEmpty(this.RepositoryBaseUrl)) {
                    return this.RepositoryBaseUrl;
                }

                if (this.RepositoryRelativeFolder == null) {
                    this.RepositoryRelativeFolder = string.Empty;
                }

                return this.RepositoryBaseUrl.RemoveTrailingPathDelimiter("/") +
                       this.RepositoryRelativeFolder.AddBothPathDelimiters("/");
            }
        }

        /// <summary>
        /// Gives keys like "/trunk/lib" for folder "/trunk/" and local path "lib", with the local
        /// path URI-escaped so that spaces become "%20". Null fields are replaced with empty
        /// strings on first read, and both `AddExternalsToChangesetState` and
        /// `GetNewChangesetsFromSingleExternal` use this value as the ChangesetState key.
        /// </summary>
        public string LocalPathRelativeToRepository {
            get {
                if (this.LocalPath == null) {
                    this.LocalPath = string.Empty;
                }

                if (this.RepositoryRelativeFolder == null) {
                    this.RepositoryRelativeFolder = string.Empty;
                }

                var result = this.RepositoryRelativeFolder.AddBothPathDelimiters("/") +
                             Uri.EscapeUriString(this.LocalPath.RemoveLeadingPathDelimiter("/"));
                return result;
            }
        }
        #endregion

        #region overrides methods
        public override string ToString() {
            return this.Revision == -1
                ? $"{this.RepositoryFolderUrl} - {this.ExternalUrl} '{this.LocalPath}'"
                : $"{this.RepositoryFolderUrl} - -r {this.Revision} {this.ExternalUrl} '{this.LocalPath}'";
        }
        #endregion
        /// <summary>
        /// Detects a folder that is still an absolute URL after `ParseLine` has tried to make it
        /// relative. Static initializers run before any static method, so `ParseLine` can use this
        /// regex even though it is declared last.
        /// </summary>
        private static readonly Regex schemeRegEx =
            new Regex(@"^(https*|file|svn|svn\+ssh)://", RegexOptions.IgnoreCase);
    }
}

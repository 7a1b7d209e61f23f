/*
 * Describes a Subversion repository through plug-in properties, and carries out each repository
 * operation through a Subversion helper that GetSubversion builds again on every call from those
 * properties and the execution context. Credentials are stored encrypted. They are decrypted and
 * expanded only when the helper is built, and they are masked in logged output. New changesets are
 * read incrementally: the context's LastChangeSetID marks the highest revision seen, and externals
 * and branch filtering are applied to the result. Tags are created and deleted with svn, and each
 * such operation is returned as a tag changeset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Monitors a Subversion repository through the Subversion helper: the trunk (default branch),
    /// the branches under the branches folder, the tags under the tags folder and the externals.
    /// </summary>
    [Serializable]
    [PlugIn("Version Control", "Subversion", HelpUrlKey = "SubversionRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
    public class SubversionRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        [PlugInProperty("Location", "Repository URL", Order = 700, Group = "Subversion", IsRequired = true, RequiresReset = true, IsIdentifyingUrl = true)]
        public string RepositoryURL { get; set; }

        [PlugInProperty("Credentials", "Username", Order = 701, Group = "Subversion", Expandable = true, IsUserNameField = true)]
        public string UserName { get; set; }

        [PlugInProperty("Credentials", "Password", Order = 702, Group = "Subversion", Expandable = true, HasAssociatedUserNameField = true, Type = PlugInPropertyType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// The initializer gives an instance built in code the same value that the attribute
        /// declares as Default.
        /// </summary>
        [PlugInProperty("Credentials", "Always use credentials", Order = 703, Group = "Subversion", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool RequireCredentials { get; set; } = true;

        [PlugInProperty("Branches", "Branches Path", Description = "The folder holding the branches.", Order = 805, Group = "Branches", Default = "/branches")]
        public string BranchesPath { get; set; }

        [PlugInProperty("Branches", "Match top level branch folders only", Order = 806, Group = "Branches", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool MatchBranchTopLevelFolderOnly { get; set; } = true;

        [PlugInProperty("Tags", "Tags Path", Description = "The folder holding the tags.", Order = 850, Group = "Tags", Default = "/tags")]
        public string TagsPath { get; set; }

        [PlugInProperty("Tags", "Tag Changes", Order = 851, Group = "Tags", Type = PlugInPropertyType.Selection, Default = "Detect", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public TagsMode TagMonitoringMode { get; set; } = TagsMode.Detect;

        [PlugInProperty("Tags", "Commit Username", Order = 852, Group = "Tags", Expandable = true, IsUserNameField = true)]
        public string CommitUserName { get; set; }

        [PlugInProperty("Tags", "Commit Password", Order = 853, Group = "Tags", Expandable = true, HasAssociatedUserNameField = true, Type = PlugInPropertyType.Password)]
        public string CommitPassword { get; set; }

        [PlugInProperty("Externals", "Externals", Order = 900, Group = "Options", Type = PlugInPropertyType.Selection, Default = "Ignore", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public SubversionExternalsMode Externals { get; set; }

        [PlugInProperty("Externals", "Include externals of externals", Order = 901, Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool ExternalsOnExternals { get; set; }

        /// <summary>
        /// When no failures are selected this may be null, and it is passed to the helper
        /// unchanged.
        /// </summary>
        [PlugInProperty("Certificates", "Trusted certificate failures", Order = 902, Group = "Options", Type = PlugInPropertyType.MultipleSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public SubversionCertificateErrors[] TrustedServerCertificateFailures { get; set; }

        [PlugInProperty("Changeset Details", "Write changeset details to file", Group = "Options", Type = PlugInPropertyType.Boolean, Order = 903)]
        public override bool ChangesetDetailsFileRequired { get; set; }

        [PlugInProperty("Changeset Details", "Include list of changed files in changeset details file", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 904)]
        public override bool IncludeFileListInChangesetDetailsFile { get; set; }

        public override string ExecutableFileName => "svn.exe";

        public override string PropertyCollectorPattern => @"^subversion\..*";

        public override string FullBranchPattern => (BranchesPath ?? string.Empty).AddBothPathDelimiters("/").RemoveTrailingPathDelimiter("/") + (BranchPattern ?? string.Empty).AddBothPathDelimiters("/");

        /// <summary>
        /// A tag changeset is persisted only in this mode, because CreateTagChangeset passes this
        /// value to the changeset factory.
        /// </summary>
        public bool PersistTagChangeChangesets => TagMonitoringMode == TagsMode.DetectAndListAsNewChangeset;
        public bool IgnoreTags => TagMonitoringMode == TagsMode.Ignore;
        public bool TagNamesAreCaseSensitive => true;
        public bool CanUpdateTags => false;
        public bool CanTagExistingTagChanges => true;

        public override string GetRepoUrl() => RepositoryURL;
        public override string GetDescription() => "Subversion: " + RepositoryURL;
        public override string GetRepoTypeName() => "Subversion";
        /// <summary>
        /// Callers get the plain text here, while the Password property itself keeps the encrypted
        /// form.
        /// </summary>
        public override string GetPassword() => Password.Decrypt();

        public override List<string> GetCacheIgnorePatterns()
        {
            // These patterns cover the .svn metadata folder both at the cache root and at any
            // depth below it.
            return new List<string> { ".svn", @"**\.svn" };
        }

        private Subversion GetSubversion(IRepositoryExecutionContext context)
        {
            // This is the folder found by the svn property collector. With no value, nothing can
            // be run, so every operation that needs the helper fails here with
            // ToolNotFoundException.
            var svnFolder = GetExePathFromProperty(context);
            if (string.IsNullOrEmpty(svnFolder))
                throw new ToolNotFoundException("The Subversion executable was not found on the server. Check that the server has a Subversion property collector that points to the svn executable.");

            // Null or empty values pass through as they are, and any other value is expanded as a
            // query expression of the context. Passwords are decrypted before expansion.
            string Expand(string value) => string.IsNullOrEmpty(value) ? value : context.ExpandQueryExpression(value);
            // A new helper is created for every operation, so any change to the properties takes
            // effect on the next call.
            return new Subversion(context, PathUtilities.Combine(svnFolder, ExecutableFileName), RepositoryURL,
                Expand(UserName), Expand(Password.Decrypt()), Expand(CommitUserName), Expand(CommitPassword.Decrypt()),
                RequireCredentials, Externals, ExternalsOnExternals, context.RepositoryTimeout, EscapeOutputForLog,
                BranchMonitorType, MatchBranchTopLevelFolderOnly, DefaultBranch, BranchPattern, BranchesPath, TagsPath,
                CaseSensitiveBranchMatching, TrustedServerCertificateFailures);
        }

        protected override string EscapeOutputForLog(string output)
        {
            // Each non-empty password is replaced by as many asterisks as it has characters, so
            // "abc" becomes "***". Empty secrets are skipped because String.Replace rejects an
            // empty search string, and null output stays null.
            foreach (var secret in new[] { Password.Decrypt(), CommitPassword.Decrypt() }.Where(x => !string.IsNullOrEmpty(x)))
                output = output?.Replace(secret, new string('*', secret.Length));
            return output;
        }

        public override bool Validate(IRepositoryExecutionContext context)
        {
            // When the base checks fail, the method returns false without contacting the server.
            if (!base.Validate(context))
                return false;
            var svn = GetSubversion(context);
            svn.SVNValidateRepositoryURL(context.RepositoryTimeout);
            svn.SVNValidateDefaultBranch();
            return true;
        }

        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            // Both conditions are required: a folder that exists but is not an svn working copy is
            // not valid.
            return Directory.Exists(cache.Folder) && Subversion.IsSVNWorkingCopy(cache.Folder);
        }

        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            // An existing cache folder is cleaned first and created if it is missing, so the
            // checkout always goes into a folder that exists.
            if (Directory.Exists(cache.Folder))
                cache.Clean(false);
            cache.CreateFolderIfMissing();
            var svn = GetSubversion(context);
            // This checks out the default branch at HEAD, and it fetches externals unless the
            // externals mode is Ignore.
            return svn.RunSVNCheckout(null, svn.FullDefaultBranch, cache.Folder, "HEAD", Externals != SubversionExternalsMode.Ignore, RequireCredentials, context.CheckoutFiles);
        }

        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            return GetSubversion(context).UpdateToChangeset(cache.Folder, changeset, context.CheckoutFiles);
        }

        /// <summary>
        /// Logs the repository from the revision after the last one seen (only the latest the first
        /// time), adds changesets of the externals, and remembers the highest revision.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            var svn = GetSubversion(context);
            // For example, a LastChangeSetID of 41 logs from revision 42, while 0 or less passes
            // -1, which logs only the latest revision on a first check.
            var revisionToLogFrom = context.LastChangeSetID > 0 ? context.LastChangeSetID + 1 : -1;
            var changesets = svn.GetNewChangesetsForRepositoryFolder(cache.Folder, out var highestRevision, true, false, revisionToLogFrom).ToList();
            if (Externals != SubversionExternalsMode.Ignore)
                changesets.AddRange(svn.GetNewChangesetsFromExternals(cache.Folder));
            // The stored revision only moves forward. A highest revision of 40 against a stored 41
            // leaves 41, so later logs never go back.
            if (highestRevision > context.LastChangeSetID)
                context.LastChangeSetID = highestRevision;
            // Externals changesets are added before this filtering, so the branch monitor type
            // applies to them as well.
            return FilterChangesetsByBranchMonitorType(changesets);
        }

        public List<IRevisionTag> GetTags(IRepositoryExecutionContext context, ITagFactory factory, string cacheFolder)
        {
            // Every tag under TagsPath becomes a factory tag made from its name and reference
            // hash.
            return GetSubversion(context).GetAllTags(cacheFolder, TagsPath)
                .Select(tag => factory.CreateTag(tag.Name, tag.ReferenceHash))
                .ToList();
        }

        public IChangeset CreateTag(IRepositoryExecutionContext context, IRepositoryCache cache, string tagName, string comment, string username, IChangeset changesetToTag, bool updateExisting)
        {
            // An invalid name throws here, before svn is run.
            ValidateTagName(tagName);
            // With no changeset to tag, a null revision is passed to the helper.
            var revision = GetSubversion(context).RunSVNCreateTag(cache.Folder, tagName, comment, username, changesetToTag?.VCSRevision);
            return CreateTagChangeset(context, tagName, comment, username, revision, Enums.ChangesetTagChangeType.Insert);
        }

        public IChangeset DeleteTag(IRepositoryExecutionContext context, IRepositoryCache cache, string tagName, string comment, string username)
        {
            var revision = GetSubversion(context).RunSVNDeleteTag(cache.Folder, tagName, comment, username);
            return CreateTagChangeset(context, tagName, comment, username, revision, Enums.ChangesetTagChangeType.Delete);
        }

        private IChangeset CreateTagChangeset(IRepositoryExecutionContext context, string tagName, string comment, string username, string revision, Enums.ChangesetTagChangeType changeType)
        {
            // The tag's branch is its folder under TagsPath, so "/tags" with "v1.2" gives
            // "/tags/v1.2".
            var branch = context.BranchFactory.Create((TagsPath ?? string.Empty).AddBothPathDelimiters("/") + tagName);
            // The changeset is stamped with the current UTC time, and it is persisted only when
            // PersistTagChangeChangesets is true.
            var changeset = context.ChangesetFactory.Create(branch, username, DateTime.UtcNow, revision, comment, null, PersistTagChangeChangesets);
            changeset.TagChangeInfo = context.TagInfoFactory.CreateTagInfo(tagName, DateTime.UtcNow, comment, changeType);
            return changeset;
        }

        public void ValidateTagName(string tagName)
        {
            // Names that are empty or only whitespace are rejected, as are names containing a path
            // separator or a character not allowed in file names, so "release/1.0" is rejected.
            if (string.IsNullOrWhiteSpace(tagName) || tagName.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                throw new ValidationException("The tag name '" + tagName + "' is not a valid Subversion folder name.");
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // This is a local function, so each definition gets its own finder instance rather
            // than sharing one.
            PathFinderPlugIn SvnFinder() => new PathFinderPlugIn
            {
                Executable = "svn.exe",
                PropertyName = "Path",
                SearchPaths = new[] { "%PATH%", @"%PROGRAMFILES%\Subversion\bin", @"%PROGRAMFILES(x86)%\Subversion\bin", @"%PROGRAMFILES%\TortoiseSVN\bin" }
            };
            // The two definitions share a name and a finder setup, but one runs on the server and
            // the other on agents.
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{6B0E5F8C-0F4A-4B6E-9E55-2C8A4C9B7D11}"), "Subversion.Default", "Default property collector for Subversion.", SvnFinder(), PropertyCollectorRunOn.Server),
                new PropertyCollectorDefinition(new Guid("{2E7D4C3A-8B1F-4E0D-A6C2-5F9B3D8E1A47}"), "Subversion.Default", "Default property collector for Subversion.", SvnFinder(), PropertyCollectorRunOn.Agent)
            };
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // The name is matched ignoring case, and the value comes back still encrypted, as it
            // is stored.
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) { value = Password; return true; }
            if (propertyName.Equals(nameof(CommitPassword), StringComparison.OrdinalIgnoreCase)) { value = CommitPassword; return true; }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // The value is trimmed before it is encrypted, so " pw " is stored as the encryption
            // of "pw", while null stays null.
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) { Password = value?.Trim().Encrypt(); return true; }
            if (propertyName.Equals(nameof(CommitPassword), StringComparison.OrdinalIgnoreCase)) { CommitPassword = value?.Trim().Encrypt(); return true; }
            return base.SetProtectedPropertyValue(propertyName, value);
        }
    }
}

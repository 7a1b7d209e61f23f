/*
 * Exposes one build repository to the descriptor-based query system as a node whose members
 * (branch, path, changesets and so on) are resolved lazily from a property table built up front.
 * The constructor turns the repository DTO, its changesets and the workspace path into a
 * RepositoryDetails whose case-insensitive Properties dictionary holds the member values.
 * TryGetMember returns, for each known name, a PropertyValueDescriptor whose callback later goes
 * from the parent descriptor to that RepositoryDetails through
 * GetParentValueAsRepositoryProperties and reads the entry in GetPropertyFunc. A descriptor built
 * with the parameterless constructor owns no details and takes its object from its Parent instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Descriptors
{
    public class RepositoryDescriptor : StringValueDescriptor
    {
        #region Private Members

        private readonly string _workspacePath;
        private readonly string _name;
        /// <summary>
        /// Fixed at construction; when true, GetPropertyFunc returns empty path values as they are
        /// instead of throwing.
        /// </summary>
        private readonly bool _designtime;
        private readonly RepositoryDetails _propertiesObject;

        #endregion

        #region Constructors

        public RepositoryDescriptor()
        {
            
        }

        public RepositoryDescriptor(BuildRepositoryDTO repositoryDTO, IEnumerable<ChangesetDTO> repoChangesets, string workspacePath, bool designtime)
            : base(workspacePath)
        {
            // Every member value is taken from this details object later, not from the other
            // fields of this descriptor.
            _propertiesObject = new RepositoryDetails(repositoryDTO, repoChangesets, workspacePath);
            _workspacePath = workspacePath;
            _name = repositoryDTO.Name;
            // The inherited string value is set to the same workspace path that is passed to the
            // base constructor.
            _value = workspacePath;
            RepositoryId = repositoryDTO.Id;
            _designtime = designtime;
        }

        #endregion

        #region Public Properties

        public Guid RepositoryId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The requested name is matched lowercased, but each callback captures the name as given;
        /// lookups still succeed because Properties uses OrdinalIgnoreCase, so "BRANCH" finds
        /// "Branch". Callbacks run only when the member is evaluated, not here. Unknown names
        /// return false with a null descriptor.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // Passed only for Path and ChangesetDetailsFilePath; {0} receives the repository name
            // that GetPropertyFunc reads from the Name entry.
            const string exceptionMessageFormat = "The path for repository '{0}' is not available or there are multiple destination folders for this repository. Please check the repository rules for this stage or specify the path using $Workspace$.";

            switch (name.ToLowerInvariant())
            {
                case "latestchangesetid":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name), "");
                    return true;

                case "branch":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The full name of the branch for the repository which is associated with the build");
                    return true;

                case "branchname":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The name of the branch for the repository which is associated with the build for the repository");
                    return true;

                case "url":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The URL of the repository");
                    return true;

                case "type":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The repository type being used");
                    return true;

                case "tag":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The name of the tag for the repository which is associated with the build");
                    return true;

                case "path":
                    // Passing the format makes an empty or null path raise a QueryException at run
                    // time rather than yield an empty string.
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name, exceptionMessageFormat),
                        "The path to the source files in the build workspace for the repository");
                    return true;

                case "changesetdetailsfilepath":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name, exceptionMessageFormat),
                        "The path to the changeset details file containing information related to the built changeset");
                    return true;

                case "latestchangeset":
                    // The changeset members pair a ChangesetDescriptor with a stored value that is
                    // a ChangesetDetails object.
                    descriptor = new PropertyValueDescriptor(this, new ChangesetDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The most recent changeset for the repository which is associated with the build");
                    return true;

                case "latesttriggeringchangeset":
                    descriptor = new PropertyValueDescriptor(this, new ChangesetDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The most recent changeset for the repository which triggered the build");
                    return true;

                case "builtchangeset":
                    descriptor = new PropertyValueDescriptor(this, new ChangesetDescriptor(), 
                        parent => GetPropertyFunc(parent, name), "The changeset for the repository which is being built");
                    return true;

                case "latesttagname":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The most recent tag name in the changeset history for the repository branch");
                    return true;

                case "commitssincelatesttag":
                    // Uses NumericDescriptor; the stored value comes from the DTO without any
                    // default.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The number of commits since most recent tag name in the changeset history for the repository branch");
                    return true;
                case "name":
                    descriptor = new PropertyValueDescriptor(this, new TextDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The name of the repository");
                    return true;

                case "changesets":
                    descriptor = new PropertyValueDescriptor(this, new ChangesetsDescriptor(), parent => GetPropertyFunc(parent, name),
                        "The collection of changesets associated with the build for the given repository");
                    return true;
            }

            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Three checks give distinct messages: the parent is not a RepositoryDescriptor, the
        /// parent has no object, or its object is not a RepositoryDetails. Passing the first check
        /// guarantees the as-cast above is non-null.
        /// </summary>
        private static RepositoryDetails GetParentValueAsRepositoryProperties(IDescriptor parent, string propertyName)
        {
            var descriptor = parent as RepositoryDescriptor;

            if (!(parent is RepositoryDescriptor))
            {
                throw new QueryException("Parent is missing for property " + propertyName);
            }

            // For a parent built without arguments this object comes from that parent's own
            // Parent.
            var value = descriptor.GetObject();

            if (value == null)
            {
                throw new QueryException("Parent '" + parent.FullPath + "' has no value for property " + propertyName);
            }

            var parentRepositoryProperties = value as RepositoryDetails;

            if (parentRepositoryProperties == null)
            {
                throw new QueryException("Parent '" + parent.FullPath + "' is the wrong type for property " + propertyName);
            }

            return parentRepositoryProperties;
        }

        /// <summary>
        /// A missing key throws rather than returning null. The empty check runs only outside
        /// design time and only when a message format is given, and it casts the value to string,
        /// so it is applied to the string-valued path entries. Example: a null workspace path is
        /// stored as "" under Path; at run time this throws the format message naming the
        /// repository, at design time it returns "". The _designtime flag used is this instance's,
        /// not the parent's.
        /// </summary>
        protected object GetPropertyFunc(IDescriptor parent, string propertyName, string exceptionMessageFormatIfEmpty = null)
        {
            var parentRepositoryProperties = GetParentValueAsRepositoryProperties(parent, propertyName);

            if (!parentRepositoryProperties.Properties.ContainsKey(propertyName))
            {
                throw new QueryException("Property " + propertyName + " was not found on '" + parent.FullPath + "'");
            }

            var value = parentRepositoryProperties.Properties[propertyName];

            if (!_designtime && !string.IsNullOrEmpty(exceptionMessageFormatIfEmpty) && string.IsNullOrEmpty((string)value))
            {
                // The nested call passes no format, so it cannot reach this throw again.
                var repoName = (string)GetPropertyFunc(parent, "Name", null);

                throw new QueryException(string.Format(exceptionMessageFormatIfEmpty, repoName));
            }

            return value;
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override object GetObject()
        {
            // A null _propertiesObject means the parameterless constructor was used, so the
            // parent's object is used; with no Parent the result is null.
            return _propertiesObject ?? Parent?.GetObject();
        }

        /// <summary>
        /// Checked in order: a non-empty workspace path, then the details object, then an exception
        /// naming the repository.
        /// </summary>
        public override object GetValue()
        {
            if (!string.IsNullOrEmpty(_workspacePath))
            {
                return _workspacePath;
            }

            var value = GetObject();

            if (value != null)
            {
                return value;
            }
            
            throw new QueryException("Path for repository " + _name + " is not available. Please check your Repository rules for this stage");
        }

        /// <summary>
        /// These names match the Properties keys.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            return new[] {"Name", "Branch", "BranchName", "LatestChangeset", "Path", "Tag", "Type", "Url", "BuiltChangeset", "LatestTriggeringChangeset",
                "LatestTagName", "CommitsSinceLatestTag", "ChangesetDetailsFilePath", "Changesets"};
        }

        #endregion
    }

    /// <summary>
    /// Computes every repository member value once in the constructor. Text entries default to an
    /// empty string when the DTO field is null, except Name, which is stored as given.
    /// </summary>
    public class RepositoryDetails : ICollectionItemDetails<BuildRepositoryDTO>
    {
        public RepositoryDetails(BuildRepositoryDTO buildRepositoryDto, IEnumerable<ChangesetDTO> changesets, string workspacePath)
        {
            Object = buildRepositoryDto;
            Changesets = changesets;
            WorkspacePath = workspacePath;
            // Case-insensitive keys let RepositoryDescriptor look up names in any casing; Add
            // throws on a duplicate key, so each key must be added once.
            Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Properties.Add("Branch", buildRepositoryDto.Branch ?? string.Empty);
            Properties.Add("Tag", buildRepositoryDto.TagName ?? string.Empty);
            Properties.Add("BranchName", buildRepositoryDto.BranchDisplayName ?? string.Empty);
            Properties.Add("Url", buildRepositoryDto.RepositoryUrl ?? string.Empty);
            Properties.Add("Type", buildRepositoryDto.RepositoryType ?? string.Empty);
            Properties.Add("CommitsSinceLatestTag", buildRepositoryDto.CommitsSinceLatestBranchTag);
            Properties.Add("LatestTagName", buildRepositoryDto.LatestBranchTag?.Name ?? string.Empty);
            Properties.Add("Path", workspacePath ?? string.Empty);
            Properties.Add("Id", buildRepositoryDto.Id);

            Properties.Add("Name", buildRepositoryDto.Name);

            ChangesetDTO latestChangeset = null;
            ChangesetDTO latestBuiltChangeset = null;
            string revision = null;
            ChangesetDTO latestTriggeringChangeset = null;

            // Changesets are sorted by OrderNumber, with ties broken by Created. The query is
            // deferred, so each use below re-runs the sort.
            var changesetsOrdered = changesets.OrderBy(c => c.OrderNumber).ThenBy(c => c.Created);

            // With no changesets the three chosen changesets stay null, each ChangesetDetails
            // below wraps null, and lastRevision and LatestChangesetId become empty strings.
            if (changesets.Any())
            {
                latestChangeset = changesetsOrdered.LastOrDefault();
                // Example: changesets with OrderNumber 1 (Built), 2 (Triggering) and 3 give
                // LatestChangeset 3, BuiltChangeset 1 and LatestTriggeringChangeset 2. With no
                // Built or Triggering flags, both fall back to 3.
                latestBuiltChangeset = changesetsOrdered.LastOrDefault(cs => cs.Built) ?? latestChangeset;
                revision = latestChangeset.RepositoryChangeId;
                latestTriggeringChangeset = changesetsOrdered.LastOrDefault(cs => cs.Triggering) ?? latestChangeset;
            }

            Properties.Add("LatestChangeset", new ChangesetDetails(latestChangeset));
            Properties.Add("BuiltChangeset", new ChangesetDetails(latestBuiltChangeset));
            Properties.Add("lastRevision", revision ?? string.Empty);
            Properties.Add("LatestTriggeringChangeset", new ChangesetDetails(latestTriggeringChangeset));
            // Only an exactly empty path gives null here.
            var changesetDetailsFilePath = workspacePath == string.Empty ? null : PathUtilities.Combine(workspacePath, "_CI_ChangesetDetails.xml");
            // A null path is stored as it is, and GetPropertyFunc then reports it as empty at run
            // time.
            Properties.Add("ChangesetDetailsFilePath", changesetDetailsFilePath);
            // Stores a deferred sequence: each enumeration sorts again and creates new
            // ChangesetDetails objects.
            Properties.Add("Changesets", changesetsOrdered.Select(c => new ChangesetDetails(c)));
            Properties.Add("LatestChangesetId", latestChangeset?.RepositoryChangeId ?? string.Empty);
        }

        public BuildRepositoryDTO Object { get; }

        public IEnumerable<ChangesetDTO> Changesets { get; }

        public string WorkspacePath { get; }

        public IDictionary<string, object> Properties { get; }

        /// <summary>
        /// This text is what the details object shows when RepositoryDescriptor.GetValue falls back
        /// to it.
        /// </summary>
        public override string ToString()
        {
            return WorkspacePath;
        }
    }
}

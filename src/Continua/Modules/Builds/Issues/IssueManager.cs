/*
 * Looks up, lists, validates, creates, updates and archives issue connectors through the session's
 * database, and seeds a fixed set of default connectors. Lookups by name or id skip archived
 * connectors, except the IgnoreArchived variants, which fetch by id directly. The Try wrappers
 * turn a null result or any exception into false with a null out value. Create, update and delete
 * first demand the "Administration.ManageCIServer" permission. Create and update then validate
 * before saving. Deleting only marks a connector archived, so its name no longer counts as taken
 * during validation.
 */
using Continua.Membership;
using Continua.Modules.Builds.Common;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Issues
{
    internal class IssueManager : IIssueManager
    {
        private readonly ISession                  _session;
        private readonly IAuthorizationManager     _authorizationManager;
        private readonly Shared.Logging.ILogger    _log;

        public IssueManager(ISession session, IBuildManager buildManager, IAuthorizationManager authorizationManager,
                            Shared.Logging.ILogger log)
        {
            _session              = session;
            _authorizationManager = authorizationManager;
            _log                  = log;
        }

        public IssueConnector GetIssueConnectorByName(string name)
        {
            // Yields null when no non-archived connector has exactly this name.
            return _session.Database.Query<IssueConnector>().FirstOrDefault(i => i.Name == name && !i.Archived);
        }

        public bool TryGetIssueConnectorById(Guid id, out IssueConnector iConnector)
        {
            // Cleared first so a caller sees null whenever false is returned, including after a
            // swallowed exception.
            iConnector = null;
            try
            {
                iConnector = GetIssueConnectorById(id);
                if (iConnector != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public IssueConnector GetIssueConnectorById(Guid id)
        {
            return _session.Database.Query<IssueConnector>().FirstOrDefault(i => i.Id == id && !i.Archived);
        }

        public bool TryGetIssueConnectorByIdIgnoreArchived(Guid id, out IssueConnector iConnector)
        {
            iConnector = null;
            try
            {
                iConnector = GetIssueConnectorByIdIgnoreArchived(id);
                if (iConnector != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public IssueConnector GetIssueConnectorByIdIgnoreArchived(Guid id)
        {
            // Fetches by primary key with no archived filter, so deleted connectors and seeded
            // defaults can still be found.
            return _session.Database.Get<IssueConnector>(id);
        }

        private IQueryable<IssueConnector> GetIssueConnectorsQueryable(string filter = null, string sort = null)
        {
            // Every listing starts from non-archived connectors only.
            var connectors = _session.Database.Query<IssueConnector>().Where(i => !i.Archived);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Both sides are lowered to make the match case-insensitive, e.g. filter "git"
                // matches "GitHub-Default" and "CodePlex-Git-Default".
                var lowerFilter = filter.ToLower();
                connectors = connectors.Where(x => x.Name.ToLower().Contains(lowerFilter));
            }

            if (!string.IsNullOrWhiteSpace(sort))
            {
                // A non-blank sort string goes to the string-based OrderBy overload; without one,
                // connectors are ordered by Name.
                connectors = connectors.OrderBy(sort);
            }
            else
            {
                connectors = connectors.OrderBy(x => x.Name);
            }

            return connectors;
        }

        public IPageableEnumeration<IssueConnector> GetIssueConnectors(Paging paging)
        {
            // Filtering and sorting happen before the page is cut, so page boundaries follow the
            // filtered, ordered sequence.
            return GetIssueConnectorsQueryable(paging.Filter, paging.Sort).Paged(paging);
        }

        public IEnumerable<IssueConnector> GetIssueConnectors()
        {
            // Returns the query itself, so it runs each time the result is enumerated.
            return GetIssueConnectorsQueryable();
        }

        private void ValidateIssueConnector(IssueConnector iConnector)
        {
            if (string.IsNullOrEmpty(iConnector.Name))
            {
                throw new ValidationException("Name is required.");
            }

            // The connector's own Id is excluded, so an update that keeps its name passes, while a
            // clash with any other non-archived connector fails.
            if (_session.Database.Query<IssueConnector>().Count(i => i.Name == iConnector.Name && i.Id != iConnector.Id && !i.Archived) > 0)
            {
                throw new ValidationException("The Issue Connector Name is already in use. Please enter a different name.");
            }

            // Lowering the URL means "{ID}" or "{Id}" also satisfy the check.
            if (!iConnector.ServerUrl.ToLower().Contains("{id}"))
            {
                throw new ValidationException("The Issue Server URL does not contain an {id} tag.");
            }
        }

        public IssueConnector CreateIssueConnector(string name, string serverUrl, string regex)
        {
            _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");

            var iConnector = new IssueConnector(name, serverUrl, regex);

            try
            {
                ValidateIssueConnector(iConnector);
            }
            catch
            {
                // Rolls back the session's transaction before rethrowing, so a failed validation
                // leaves no pending work behind.
                _session.Database.RollbackTransaction(true);
                throw;
            }

            // Inserted and saved only after validation has passed.
            _session.Database.Insert(iConnector);
            _session.Database.SaveChanges();

            return iConnector;
        }

        public IssueConnector UpdateIssueConnector(IssueConnector iConnector)
        {
            _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");

            ValidateIssueConnector(iConnector);

            // Saves whatever changes the session holds; the connector is neither inserted nor
            // attached here.
            _session.Database.SaveChanges();

            return iConnector;
        }

        public void DeleteIssueConnector(Guid id)
        {
            _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");

            var issueConnector = _session.Database.Get<IssueConnector>(id);

            // An unknown id does nothing; an already archived connector is simply marked archived
            // again.
            if (issueConnector is object)
            {
                issueConnector.Archived = true;
                _session.Database.SaveChanges();
            }
        }

        public void CreateDefaults()
        {
            try
            {
                // Each default has a well-known id and a URL containing {id}; its pattern captures
                // the digits after '#', e.g. "#42" yields an id of 42. The first failure skips the
                // remaining defaults and is only logged.
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.GitHub,       "GitHub-Default",       "{repo.url}/issues/{id}",                                 @"#(?<id>\d+)");
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.Bitbucket,    "Bitbucket-Default",    "{repo.url}/issue/{id}",                                  @"#(?<id>\d+)");
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.Kiln,         "Kiln-Default",         "http://{repo.subdomain}.fogbugz.com/default.asp?{id}",   @"#(?<id>\d+)");
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.CodePlexHg,   "CodePlex-Hg-Default",  "http://{repo.path}.codeplex.com/workitem/{id}",          @"#(?<id>\d+)");
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.CodePlexGit,  "CodePlex-Git-Default", "http://{repo.path}.codeplex.com/workitem/{id}",          @"#(?<id>\d+)");
                CreateDefaultIssueConnector(WellKnownID.IssueConnector.TFS,          "TFS-Default",          "{repo.url}/_workitems/edit/{id}",                        @"#(?<id>\d+)");
            }
            catch (Exception e)
            {
                _log.Error("Issue Connector", "The following error occurred while creating default issue connectors: " + e.Message);
            }
        }

        private void CreateDefaultIssueConnector(Guid id, string name, string serverUrl, string regex)
        {
            // Because archived connectors are included in this lookup, a default that was deleted
            // is not created again.
            if (!TryGetIssueConnectorByIdIgnoreArchived(id, out var iConnector))
            {
                // The fixed id is assigned so that later runs find this connector and skip it.
                iConnector = new IssueConnector(name, serverUrl, regex)
                {
                    Id = id
                };
                // Only inserted here; nothing in this method calls SaveChanges.
                _session.Database.Insert(iConnector);
            }
        }
    }
}

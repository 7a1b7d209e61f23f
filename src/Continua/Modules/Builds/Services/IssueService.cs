/*
 * Offers listing, lookup, paging, creation, update and deletion of issue connectors as service
 * operations. Each method delegates to an issue manager and converts between IssueConnector
 * entities and IssueConnectorDTO objects through the Mapping helpers. Every method wraps its call
 * in the same handler: exceptions other than ContinuaExpectedException are logged under the issue
 * service heading, and every exception is rethrown as a fault. The class holds no state beyond the
 * injected manager and logger.
 */
using System;
using System.Collections.Generic;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Services
{
    internal class IssueService : ServiceBase, IIssueService
    {
        private readonly IIssueManager _issueManager;
        private readonly ILogger _log;

        public IssueService(ISession session, IAuthorizationManager authorizationManager, IIssueManager issueManager, ILogger log) : base(session, authorizationManager)
        {
            _issueManager = issueManager;
            _log = log;
        }

        public IEnumerable<IssueConnectorDTO> GetIssueConnectors()
        {
            try
            {
                return Mapping<IssueConnector, IssueConnectorDTO>.Map(_issueManager.GetIssueConnectors());
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Issue Service", "An error occurred while getting list of issue connectors. Details: {0}",
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public IssueConnectorDTO GetIssueConnector(Guid issueId)
        {
            try
            {
                IssueConnectorDTO issueConnectorDTO = null;
                var issueConnector = _issueManager.GetIssueConnectorById(issueId);
                // A missing connector is not treated as an error. The method returns null instead
                // of throwing, and the caller must handle that case.
                if (issueConnector != null)
                {
                    issueConnectorDTO = Mapping<IssueConnector, IssueConnectorDTO>.Map(issueConnector);
                }
                return issueConnectorDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Issue Service", "An error occurred while getting issue connector with id {0}. Details: {1}", issueId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public PageableEnumeration<IssueConnectorDTO> GetIssueConnectorsPaged(Paging paging)
        {
            try
            {
                // A null page from the manager is replaced by an empty enumeration, so MapTo
                // always has a source and the caller gets an empty page instead of null.
                var issues = _issueManager.GetIssueConnectors(paging) ?? new PageableEnumeration<IssueConnector>();
                return issues.MapTo<IssueConnectorDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Issue Service", "An error occurred while getting paged list of issue connectors. Details: {0}",
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO issueConnectorDTO)
        {
            try
            {
                // Only the name, server URL and regex from the incoming DTO reach the manager;
                // other fields it carries, such as Id, are not passed on. The returned DTO is
                // mapped from the entity the manager creates.
                return Mapping<IssueConnector, IssueConnectorDTO>.Map(_issueManager.CreateIssueConnector(issueConnectorDTO.Name, issueConnectorDTO.ServerURL, issueConnectorDTO.Regex));
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    // The null-conditional keeps the log call from throwing when the DTO itself
                    // was null and caused the original exception.
                    _log.Error("Issue Service", "An error occurred while creating issue connector with name '{0}'. Details: {1}", issueConnectorDTO?.Name,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO issueConnectorDTO)
        {
            try
            {
                // Loads the stored connector first and passes it as the mapping target, so the
                // manager receives the stored entity carrying the DTO's values rather than a new
                // object. The result is mapped back from what the manager returns.
                var issueConnector = _issueManager.GetIssueConnectorById(issueConnectorDTO.Id);
                issueConnector = Mapping<IssueConnectorDTO, IssueConnector>.Map(issueConnectorDTO, issueConnector);
                issueConnector = _issueManager.UpdateIssueConnector(issueConnector);
                return Mapping<IssueConnector, IssueConnectorDTO>.Map(issueConnector);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Issue Service", "An error occurred while updating issue connector with name '{0}'. Details: {1}", issueConnectorDTO?.Name,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public void DeleteIssueConnector(Guid id)
        {
            try
            {
                // Returns nothing on success; failures from the manager go through the same
                // log-and-fault path as the other operations.
                _issueManager.DeleteIssueConnector(id);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Issue Service", "An error occurred while deleting issue connector with id {0}. Details: {1}", id,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

    }
}

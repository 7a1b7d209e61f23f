/*
 * Declares issue connector management: lookup by name or id plus a separate IgnoreArchived lookup
 * by id, paged or full listing, creation from a name, server URL and regex, update, deletion by id
 * and creation of defaults.
 */
using System;
using System.Collections.Generic;
using Continua.Shared;

namespace Continua.Modules.Builds.Issues
{
    public interface IIssueManager
    {
        IssueConnector GetIssueConnectorByName(string name);
        IssueConnector GetIssueConnectorById(Guid id);
        IssueConnector GetIssueConnectorByIdIgnoreArchived(Guid id);
        IPageableEnumeration<IssueConnector> GetIssueConnectors(Paging paging);
        IEnumerable<IssueConnector> GetIssueConnectors();
        IssueConnector CreateIssueConnector(string name, string serverUrl, string regex);
        IssueConnector UpdateIssueConnector(IssueConnector iConnector);
        void DeleteIssueConnector(Guid id);
        void CreateDefaults();
    }
}

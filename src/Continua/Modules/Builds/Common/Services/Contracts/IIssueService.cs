using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for issue connector operations.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IIssueService
    {
        /// <summary>
        /// Gets a paged list of issue connectors
        /// </summary>
        /// <param name="paging">The pagging object</param>
        /// <returns>a paged enumeration of issue connector DTOs</returns>
        [OperationContract]
        PageableEnumeration<IssueConnectorDTO> GetIssueConnectorsPaged(Paging paging);

        /// <summary>
        /// Retrieves a list of all Issue Connectors in the system.
        /// </summary>		
        /// <returns>A list of Issue Connector DTOs corresponding to the issue connectors in the system.</returns>		
        [OperationContract]
        IEnumerable<IssueConnectorDTO> GetIssueConnectors();

        /// <summary>
        /// Retrieves a specific IssueConnector based on its Id.
        /// </summary>
        /// <param name="issueId">the ID of the Issue Connector being retrieved.</param>
        /// <returns>A fully populated IssueConnectorDTO corresponding with the IssueConnector.</returns>
        [OperationContract]
        IssueConnectorDTO GetIssueConnector(Guid issueId);

        /// <summary>
        /// Creates an issue connector based on data in an Issue Connector DTO. This occurs when an issue connector is added with the
        /// AddIssueConnector call on the client side. The StateManagement class holds issue connectors with unique new but valid guids created on
        /// the client side.
        /// </summary>
        /// <param name="iConnectorDTO">the issue connector DTO containing all the data necessary to create the new issue connector</param>
        /// <returns>A populated Issue Connector DTO that matches the passed in Issue Connector DTO.</returns>
        [OperationContract]
        IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO iConnectorDTO);

        /// <summary>
        /// Updates an issue connector based on data in an Issue Connector DTO. This
        /// occurs when a issue connector is modified with the AddIssueConnector call and the ModifyIssueConnector on the client side. The
        /// StateManagement class holds issue connectors with unique new but valid guids created on the client side.
        /// When the user adds a new issue connector via AddIssueConnector, the client side check only looks for guids that are valid (not to be confused
        /// with empty).  Thus, we need to actually match and overwrite the results that are coming in on these calls (since there is no Id member in an issue connectorDTO).
        /// </summary>
        /// <param name="iConnectorDTO">the Issue Connector DTO to create the issue connector from</param>
        /// <returns>A populated Issue Connector DTO that matches the passed in Issue Connector DTO.</returns>
        [OperationContract]
        IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO iConnectorDTO);

        /// <summary>
        /// Deletes an issue connector corresponding to the id passed in.
        /// </summary>
        /// <param name="id">The issue connector being deleted.</param>
        [OperationContract]
        void DeleteIssueConnector(Guid id);
        
  
    }

}

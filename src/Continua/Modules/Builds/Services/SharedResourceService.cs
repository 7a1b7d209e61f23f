using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Projects;
using Continua.Services;
using Continua.SharedResources;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Common.Enums;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.SharedResourceLocks;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// The service class providing Shared Resource related functionality.
    /// </summary>
    public class SharedResourceService : ServiceBase, ISharedResourceService
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly ISharedResourceLockController _sharedResourceLockController;
        private readonly ILogger _log;

        /// <summary>
        /// The default constructor
        /// </summary>
        /// <param name="session">The current user's session</param>
        /// <param name="authorizationManager">An <see cref="IAuthorizationManager"/> implementation</param>
        /// <param name="log">An <see cref="ILogger"/> implementation</param>
        /// <param name="configurationManager">An <see cref="IConfigurationManager"/> implementation</param>
        /// <param name="serverSharedResourceManager">An <see cref="ISharedResourceManager"/> implementation</param>        
        /// <param name="sharedResourceLockController">An <see cref="ISharedResourceLockController"/> implementation</param>        
        public SharedResourceService(ISession session, IAuthorizationManager authorizationManager, ISharedResourceManager serverSharedResourceManager, ISharedResourceLockController sharedResourceLockController, ILogger log, IConfigurationManager configurationManager)
            : base(session, authorizationManager)
        {
            _log = log;            
            _sharedResourceManager = serverSharedResourceManager;
            _sharedResourceLockController = sharedResourceLockController;
            _configurationManager = configurationManager;
            
        }
        /// <summary>
        /// Gets a list of all the server shared resources
        /// </summary>
        public IList<SharedResourceDTO> GetServerSharedResources()
        {
            try
            {
                var serverSharedResources = _sharedResourceManager.GetSharedResources(SharedResourceLocation.Server);

                var serverSharedResourcesDTOList = new List<SharedResourceDTO>();

                foreach (SharedResource serverSharedResource in serverSharedResources)
                {
                    
                    SharedResourceDTO sharedResourceDTO = GetSharedResourceDto(serverSharedResource, null);
                    serverSharedResourcesDTOList.Add(sharedResourceDTO);
                }

                // Lock counts are filled in after all DTOs are built, so the controller sees the
                // whole server list in a single call rather than one resource at a time.
                _sharedResourceLockController.UpdateSharedResourceItemLockCounts(serverSharedResourcesDTOList);

                return serverSharedResourcesDTOList;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a fault, but only exceptions that are not
                // ContinuaExpectedException are logged, so expected validation errors reach the
                // caller without filling the error log.
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while getting a list of shared resources from the database. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Get all agent level shared resources
        /// </summary>        
        /// <param name="agentId">The id of the agent that the shared resources are for</param>
        public IList<SharedResourceDTO> GetAgentSharedResources(Guid agentId)
        {
            try
            {
                // All agent-level resources are returned, not only the ones with a quota for this
                // agent; the agent id is used afterwards to narrow each item's quotas and lock
                // counts.
                var sharedResources = _sharedResourceManager.GetSharedResources(SharedResourceLocation.Agent);

                var sharedResourcesDTOList = new List<SharedResourceDTO>();
                foreach(SharedResource sharedResource in sharedResources){

                    SharedResourceDTO sharedResourceDTO = GetSharedResourceDto(sharedResource, agentId);

                    sharedResourcesDTOList.Add(sharedResourceDTO);
                }

                // Passing the agent id makes the lock counts refer to this agent rather than to
                // the server.
                _sharedResourceLockController.UpdateSharedResourceItemLockCounts(sharedResourcesDTOList, agentId);

                return sharedResourcesDTOList;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while getting shared resources for agent with id {0} from the database. Details: {1}", agentId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Saves a shared resource
        /// </summary>
        public SharedResourceDTO SaveSharedResource(SharedResourceDTO sharedResourceDto, Guid? agentId)
        {
            try
            {   
                //Validate the save request
                var affectedConfigurationIds = _sharedResourceManager.ValidateSharedResourceSave(sharedResourceDto.Id, agentId, sharedResourceDto.Namespace, sharedResourceDto.Name, sharedResourceDto.Type, sharedResourceDto.Items) as List<Guid>;

                //Remove the shared resource items from any of the configurations
                if (affectedConfigurationIds.Any())
                {
                    // A missing agent id means a server-level resource; any agent id means an
                    // agent-level one, and every method in this class follows that same rule.
                    var sharedResourceLocation = !agentId.HasValue ? SharedResourceLocation.Server : SharedResourceLocation.Agent;
                    _configurationManager.RemoveSharedResourceItemUsage(affectedConfigurationIds, sharedResourceLocation);
                }

                //Save the shared resource
                sharedResourceDto = _sharedResourceManager.SaveSharedResource(sharedResourceDto.Id, agentId, sharedResourceDto.Namespace, sharedResourceDto.Name, sharedResourceDto.Type, sharedResourceDto.AllowAutomaticLabelCreation,sharedResourceDto.AllowBuildCompletedTriggersToExceededQuota, sharedResourceDto.Items).Map<SharedResourceDTO>();

                //Update the shared resource item lock counts                
                _sharedResourceLockController.UpdateSharedResourceItemLockCounts(sharedResourceDto, agentId);

                //Get the list of shared resource item ids for usage tracking 
                var itemsIds = sharedResourceDto.Items.Select(i => i.Id).ToList();

                // The configuration lookup is skipped when there are no items; in that case
                // Configurations keeps whatever value the mapping gave it.
                if (itemsIds.Any())
                    sharedResourceDto.Configurations = _configurationManager.GetConfigurationsUsingSharedResourceItems(itemsIds);

                return sharedResourceDto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while saving shared resource with name '{0}' to the database. Details: {1}", sharedResourceDto?.Name, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets a shared resource
        /// </summary>
        public SharedResourceDTO GetSharedResource(Guid id, Guid? agentId)
        {
            try
            {
                var sharedResource = _sharedResourceManager.GetSharedResource(id);

                SharedResourceDTO sharedResourceDto = GetSharedResourceDto(sharedResource, agentId);

                //For time intervals we need to check if there are any missing items since they're not one of the predefined ones
                if (sharedResource.Type == SharedResourceType.TimeInterval)
                {
                    var currentItems = sharedResourceDto.Items;                    
                        
                    //Loop through to detect missing ones
                    foreach (string label in sharedResource.Items.Select(x => x.Label).Distinct())
                    {
                        //if this one of the user's selected items are missing from the database
                        if (!currentItems.Any(i => i.Label == label))
                        {
                            // A placeholder has an empty id and a quota of zero, so it matches no
                            // stored item and is not counted toward any quota.
                            var sharedResourceItemDto = new SharedResourceItemDTO(Guid.Empty, label, 0);
                            sharedResourceItemDto.ForAgent = agentId.HasValue;
                            currentItems.Add(sharedResourceItemDto);
                        }
                    }                    
                }

                return sharedResourceDto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while loading a shared resource with id {0} from the database:. Details {1}", id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Deletes a shared resource
        /// </summary>
        public SharedResourceDTO DeleteSharedResource(Guid id, Guid? agentId)
        {
            try
            {
                //Get the list of items for use shortly
                var sharedResourceItemIds = _sharedResourceManager.GetSharedResourceItemIds(id, agentId);

                //Remove the shared resource items from any of the configurations
                var sharedResourceLocation = !agentId.HasValue ? SharedResourceLocation.Server : SharedResourceLocation.Agent;
                _configurationManager.RemoveSharedResourceItemUsage(sharedResourceItemIds, sharedResourceLocation);

                //Delete the shared resource
                var sharedResource = _sharedResourceManager.DeleteSharedResource(id, agentId);
                
                //Convert the deleted shared resource so that we can send it back to the UI
                var sharedResourceDTO = GetSharedResourceDto(sharedResource, agentId, false);

                //Update the shared resource item lock counts
                if (sharedResourceDTO != null)
                {                    
                    _sharedResourceLockController.UpdateSharedResourceItemLockCounts(sharedResourceDTO, agentId);                    
                }

                return sharedResourceDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while deleting a shared resource with id {0} from the database. Details: {1}", id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }       
        /// <summary>
        /// Converts a <see cref="SharedResource"/> to a <see cref="SharedResourceDTO"/>
        /// </summary>
        SharedResourceDTO GetSharedResourceDto(SharedResource sharedResource, Guid? agentId, bool updateConfigurationsList = true)
        {
            if (sharedResource == null)
                return null;

            var sharedResourceDto = sharedResource.Map<SharedResourceDTO>();

            if (agentId.HasValue && sharedResourceDto.Items != null)
            {
                foreach (var item in sharedResourceDto.Items)
                {
                    // Items with null Quotas keep the Quota value set by the mapping and are not
                    // reset to zero.
                    if (item.Quotas != null)
                    {
                        item.Quotas = item.Quotas.Where(q => q.AgentId == agentId).ToList();
                        var quota = item.Quotas.FirstOrDefault();
                        item.Quota = quota == null ? 0 : quota.Quota;
                    }
                }
            }

            // Items can be null after mapping, so the configuration lookup is skipped in that
            // case; it is also skipped when there are no item ids.
            if (updateConfigurationsList && sharedResourceDto.Items != null)
            {
                var itemsIds = sharedResourceDto.Items.Select(i => i.Id).ToList();

                if (itemsIds.Any())
                    sharedResourceDto.Configurations = _configurationManager.GetConfigurationsUsingSharedResourceItems(itemsIds);
            }

            return sharedResourceDto;
        }

        /// <summary>
        /// Gets a dictionary of shared resource matching the name and the corresponding id
        /// </summary>        
        public Dictionary<Guid, string> GetSharedResourceNameMatches(string query, SharedResourceLocation serverResourceLocation)
        {
            try
            {
                return _sharedResourceManager.GetSharedResourceNameMatches(query, serverResourceLocation);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while querying shared resources. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();            
            }
        }

        /// <summary>
        /// Gets the max quota for the requested shared resource
        /// </summary>
        /// <param name="id">The id of the shared resource.</param>
        public int GetSharedResourceQuota(Guid id)
        {
            try
            {
                return _sharedResourceManager.GetSharedResourceMaxQuota(id);                
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while getting the quota of shared resource with id {0}. Details: {1}", id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Returns the resource's quota list as the manager builds it, keyed by string; errors are
        /// handled the same way as in the other methods of this service.
        /// </summary>
        public Dictionary<string, int> GetSharedResourceQuotaList(Guid id) 
        {
            try
            {
                return _sharedResourceManager.GetSharedResourceQuotaList(id);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Shared Resource Service", "An error occurred while getting the quota list of a shared resource with id {0}. Details: {1}", id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Continua.Common.Enums;
using Continua.Common.SharedResources;

namespace Continua.SharedResources
{
    /// <summary>
    /// Finds and changes the shared resources (server or agent scoped) and their items. An agent id
    /// selects an agent-scoped resource; none selects a server one.
    /// </summary>
    public interface ISharedResourceManager
    {
        IList<SharedResource> GetSharedResources(SharedResourceLocation location);

        IList<SharedResource> GetSharedResourcesInList(IEnumerable<Guid> sharedResourceIds);

        SharedResource GetSharedResource(Guid id);

        SharedResource GetSharedResourceByName(string @namespace, string name, SharedResourceLocation location);

        SharedResourceItem GetSharedResourceItem(Guid itemId);

        SharedResourceItem GetSharedResourceItem(Guid sharedResourceId, string label);

        /// <summary>
        /// The items of the resource with the given labels.
        /// </summary>
        IList<SharedResourceItem> GetSharedResourceItems(Guid sharedResourceId, IEnumerable<string> labels);

        IList<SharedResourceItem> GetSharedResourceItemsWithIds(IEnumerable<Guid> itemIds);

        /// <summary>
        /// The items owning the given per-agent quota entries.
        /// </summary>
        IList<SharedResourceItem> GetSharedResourceItemsWithQuotaIds(IEnumerable<Guid> quotaIds);

        List<Guid> GetSharedResourceItemIds(Guid sharedResourceId, Guid? agentId);

        /// <summary>
        /// Checks a save and returns the ids of the items the save removes, whose use by
        /// configurations is then removed.
        /// </summary>
        IList<Guid> ValidateSharedResourceSave(Guid id, Guid? agentId, string @namespace, string name, SharedResourceType type, IList<SharedResourceItemDTO> items);

        SharedResource SaveSharedResource(Guid id, Guid? agentId, string @namespace, string name, SharedResourceType type, bool allowAutomaticLabelCreation,
            bool allowBuildCompletedTriggersToExceededQuota, IList<SharedResourceItemDTO> items);

        SharedResource DeleteSharedResource(Guid id, Guid? agentId);

        Dictionary<Guid, string> GetSharedResourceNameMatches(string query, SharedResourceLocation location);

        int GetSharedResourceMaxQuota(Guid id);

        Dictionary<string, int> GetSharedResourceQuotaList(Guid id);
    }
}

/*
 * Keeps shared resources and their items in the session's database, loading them through Get or
 * Query and filtering or matching in memory. A save first runs ValidateSharedResourceSave, which
 * throws before anything changes, then sets the resource's fields, drops the items the DTOs no
 * longer hold, and adds or updates items and per-agent quota entries. Save and delete both remove
 * a quota entry first, then an item left with no quotas, and delete also removes a resource left
 * with no items. FindItem pairs each DTO with an existing item, and both the removal and the
 * update steps depend on it. Each save or delete commits with a single SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Common.Enums;
using Continua.Common.SharedResources;
using Continua.Shared.Exceptions;

namespace Continua.SharedResources
{
    /// <summary>
    /// The shared resources on core_sharedresource*. A server resource's items carry their own
    /// quota; an agent resource is one definition for every agent, its items carrying a quota per
    /// agent, which a save or delete for an agent changes for that agent alone. Labels compare
    /// ignoring case and may hold the wildcards * and ? when looked up.
    /// </summary>
    internal class SharedResourceManager : ISharedResourceManager
    {
        private readonly ISession _session;

        public SharedResourceManager(ISession session)
        {
            _session = session;
        }

        /// <summary>
        /// Agent or Server selects the resources of that scope; any other location all of them.
        /// </summary>
        public IList<SharedResource> GetSharedResources(SharedResourceLocation location)
        {
            var resources = Query();
            if (location == SharedResourceLocation.Agent)
                resources = resources.Where(r => r.ForAgent);
            else if (location == SharedResourceLocation.Server)
                resources = resources.Where(r => !r.ForAgent);
            // Ordering by namespace then name makes the order stable, and GetSharedResourceByName
            // takes the first match from this list.
            return resources.OrderBy(r => r.Namespace).ThenBy(r => r.Name).ToList();
        }

        public IList<SharedResource> GetSharedResourcesInList(IEnumerable<Guid> sharedResourceIds)
        {
            // Reading the ids once lets an empty input return without a query.
            var ids = sharedResourceIds.ToList();
            return ids.Count == 0 ? new List<SharedResource>() : Query().Where(r => ids.Contains(r.Id)).ToList();
        }

        public SharedResource GetSharedResource(Guid id)
        {
            return _session.Database.Get<SharedResource>(id);
        }

        public SharedResource GetSharedResourceByName(string @namespace, string name, SharedResourceLocation location)
        {
            // All resources of the scope are loaded and compared ignoring case, so "tools.x86"
            // finds "Tools.X86"; the validation's duplicate-name check relies on this.
            return GetSharedResources(location).FirstOrDefault(r => string.Equals(r.Namespace, @namespace, StringComparison.OrdinalIgnoreCase) &&
                                                                    string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SharedResourceItem GetSharedResourceItem(Guid itemId)
        {
            return _session.Database.Get<SharedResourceItem>(itemId);
        }

        public SharedResourceItem GetSharedResourceItem(Guid sharedResourceId, string label)
        {
            // Null when no resource has the id or no label matches; the label is compared whole,
            // without wildcards.
            return GetSharedResource(sharedResourceId)?.Items.FirstOrDefault(i => string.Equals(i.Label, label, StringComparison.OrdinalIgnoreCase));
        }

        public IList<SharedResourceItem> GetSharedResourceItems(Guid sharedResourceId, IEnumerable<string> labels)
        {
            // Each label is trimmed and escaped, then the escaped * and ? are turned back into .*
            // and . and the pattern is anchored. For example, " x8? " becomes ^x8.$, which matches
            // "x86" and "X64" but not "x8"; other regex characters stay literal.
            var patterns = labels.Select(l => new Regex("^" + Regex.Escape(l.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToList();
            var items = GetSharedResource(sharedResourceId)?.Items ?? new List<SharedResourceItem>();
            // An item with no label is matched as the empty string; no labels at all gives no
            // items.
            return items.Where(i => patterns.Any(p => p.IsMatch(i.Label ?? string.Empty))).ToList();
        }

        public IList<SharedResourceItem> GetSharedResourceItemsWithIds(IEnumerable<Guid> itemIds)
        {
            var ids = itemIds.Distinct().ToList();
            return ids.Count == 0 ? new List<SharedResourceItem>() : _session.Database.Query<SharedResourceItem>(false).Where(i => ids.Contains(i.Id)).ToList();
        }

        public IList<SharedResourceItem> GetSharedResourceItemsWithQuotaIds(IEnumerable<Guid> quotaIds)
        {
            var ids = quotaIds.Distinct().ToList();
            if (ids.Count == 0)
                return new List<SharedResourceItem>();
            // ToList runs the query, and each quota is then followed to its item on the loaded
            // objects; Distinct folds an item reached through several agents' quotas into one
            // entry.
            return _session.Database.Query<SharedResourceItemQuota>(false).Where(q => ids.Contains(q.Id)).ToList()
                .Select(q => q.SharedResourceItem).Distinct().ToList();
        }

        /// <summary>
        /// The items that deleting the resource (for the agent) removes: all of a server resource's,
        /// those of an agent resource that no other agent holds.
        /// </summary>
        public List<Guid> GetSharedResourceItemIds(Guid sharedResourceId, Guid? agentId)
        {
            var items = GetSharedResource(sharedResourceId)?.Items ?? new List<SharedResourceItem>();
            // All on an empty list is true, so an item with no quotas counts too. For example, an
            // item with quotas for agents A and B is left out for A, because B still holds it.
            return items.Where(i => agentId == null || i.Quotas.All(q => q.AgentId == agentId)).Select(i => i.Id).ToList();
        }

        /// <summary>
        /// Checks the namespace, name and labels, and returns the ids of the items the save
        /// removes, whose use by configurations goes with them.
        /// </summary>
        public IList<Guid> ValidateSharedResourceSave(Guid id, Guid? agentId, string @namespace, string name, SharedResourceType type, IList<SharedResourceItemDTO> items)
        {
            // Whitespace-only values are rejected like empty ones.
            if (string.IsNullOrWhiteSpace(@namespace) || string.IsNullOrWhiteSpace(name))
                throw new ValidationException("A shared resource needs a namespace and a name.");
            var location = agentId.HasValue ? SharedResourceLocation.Agent : SharedResourceLocation.Server;
            var existing = GetSharedResourceByName(@namespace, name, location);
            // A match with the same id is the resource being saved, so saving it under its own
            // name passes; uniqueness is checked only within its scope.
            if (existing != null && existing.Id != id)
                throw new ValidationException($"A shared resource named '{@namespace}.{name}' already exists.");
            // Labels are grouped trimmed and lower-cased, so " X86" and "x86" collide, and two
            // missing labels collide as well; the message shows the first one as given.
            var duplicate = (items ?? new List<SharedResourceItemDTO>()).GroupBy(i => i.Label?.Trim().ToLower()).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new ValidationException($"The label '{duplicate.First().Label}' is given more than once.");

            // A new resource, or an id with no stored resource, removes nothing.
            var resource = id == Guid.Empty ? null : GetSharedResource(id);
            if (resource == null)
                return new List<Guid>();
            // As in GetSharedResourceItemIds, only items that no other agent holds are reported,
            // because for the others only this agent's quota goes.
            return RemovedItems(resource, agentId, items).Where(i => agentId == null || i.Quotas.All(q => q.AgentId == agentId)).Select(i => i.Id).ToList();
        }

        public SharedResource SaveSharedResource(Guid id, Guid? agentId, string @namespace, string name, SharedResourceType type, bool allowAutomaticLabelCreation,
            bool allowBuildCompletedTriggersToExceededQuota, IList<SharedResourceItemDTO> items)
        {
            // No DTOs means no items, so every item in scope of an existing resource is removed.
            items = items ?? new List<SharedResourceItemDTO>();
            ValidateSharedResourceSave(id, agentId, @namespace, name, type, items);

            var database = _session.Database;
            // A new resource takes its scope from whether an agent is given; an existing one keeps
            // its ForAgent whatever agentId is.
            var resource = id == Guid.Empty
                ? new SharedResource { ForAgent = agentId.HasValue }
                : GetSharedResource(id) ?? throw new ResourceNotFoundException("shared resource", "id", id);
            resource.Namespace = @namespace;
            resource.Name = name;
            resource.Type = type;
            resource.AllowAutomaticLabelCreation = allowAutomaticLabelCreation;
            resource.AllowBuildCompletedTriggersToExceededQuota = allowBuildCompletedTriggersToExceededQuota;
            // The resource is inserted before its items so that new items can refer to it.
            if (id == Guid.Empty)
                database.Insert(resource);

            // The list is copied first because the loop removes items from resource.Items.
            foreach (var removed in RemovedItems(resource, agentId, items).ToList())
            {
                var quota = agentId.HasValue ? removed.GetQuotaItem(agentId.Value) : null;
                if (quota != null)
                {
                    removed.Quotas.Remove(quota);
                    database.Delete(quota);
                }
                // A server item has no quota entries, so it is deleted at once. An agent item is
                // deleted only once its last entry goes: with entries for A and B, a save for A
                // drops A's entry and keeps the item for B.
                if (removed.Quotas.Count == 0)
                {
                    resource.Items.Remove(removed);
                    database.Delete(removed);
                }
            }

            foreach (var itemDTO in items)
            {
                // A DTO matched by id can rename its item, because the label is reassigned below.
                var item = FindItem(resource, itemDTO);
                if (item == null)
                {
                    item = new SharedResourceItem { SharedResource = resource, ForAgent = resource.ForAgent, Label = itemDTO.Label?.Trim() };
                    resource.Items.Add(item);
                    database.Insert(item);
                }
                // The label is set again for found items too, which applies renames and changes of
                // case or whitespace.
                item.Label = itemDTO.Label?.Trim();
                if (!agentId.HasValue)
                {
                    item.Quota = itemDTO.Quota;
                    continue;
                }

                // An agent's entry is created the first time a save for that agent lists the item;
                // the item's own Quota keeps its default.
                var quota = item.GetQuotaItem(agentId.Value);
                if (quota == null)
                {
                    quota = new SharedResourceItemQuota { AgentId = agentId.Value, SharedResourceItem = item, Quota = itemDTO.Quota };
                    item.Quotas.Add(quota);
                    database.Insert(quota);
                }
                quota.Quota = itemDTO.Quota;
            }

            database.SaveChanges();
            return resource;
        }

        /// <summary>
        /// A server resource is deleted with its items. For an agent, the agent's quotas are
        /// removed, and the resource with them once no agent holds any: null then, else the
        /// resource as it remains.
        /// </summary>
        public SharedResource DeleteSharedResource(Guid id, Guid? agentId)
        {
            var database = _session.Database;
            var resource = GetSharedResource(id) ?? throw new ResourceNotFoundException("shared resource", "id", id);
            foreach (var item in resource.Items.ToList())
            {
                // Without an agent every quota goes, so every item is removed; with an agent only
                // that agent's entries go.
                foreach (var quota in item.Quotas.Where(q => agentId == null || q.AgentId == agentId).ToList())
                {
                    item.Quotas.Remove(quota);
                    database.Delete(quota);
                }
                if (item.Quotas.Count == 0)
                {
                    resource.Items.Remove(item);
                    database.Delete(item);
                }
            }

            // The resource itself goes only when no item is left, so an agent delete keeps it
            // while other agents hold items.
            var deleted = resource.Items.Count == 0;
            if (deleted)
                database.Delete(resource);
            database.SaveChanges();
            // Null only when an agent delete left no items; a server delete returns the deleted
            // object.
            return deleted && agentId.HasValue ? null : resource;
        }

        /// <summary>
        /// The resources whose full name holds the query, by id.
        /// </summary>
        public Dictionary<Guid, string> GetSharedResourceNameMatches(string query, SharedResourceLocation location)
        {
            // A null or empty query matches every resource of the location.
            return GetSharedResources(location)
                .Where(r => string.IsNullOrEmpty(query) || r.FullName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToDictionary(r => r.Id, r => r.FullName);
        }

        /// <summary>
        /// The highest quota of any label (on any agent for an agent resource).
        /// </summary>
        public int GetSharedResourceMaxQuota(Guid id)
        {
            var quotas = GetSharedResourceQuotaList(id).Values;
            // A resource without items gives 0 rather than letting Max throw.
            return quotas.Count == 0 ? 0 : quotas.Max();
        }

        /// <summary>
        /// Each label with its quota (its highest on any agent for an agent resource).
        /// </summary>
        public Dictionary<string, int> GetSharedResourceQuotaList(Guid id)
        {
            var resource = GetSharedResource(id) ?? throw new ResourceNotFoundException("shared resource", "id", id);
            var quotas = new Dictionary<string, int>();
            foreach (var item in resource.Items)
                quotas[item.Label ?? string.Empty] = item.ForAgent ? (item.Quotas.Count == 0 ? 0 : item.Quotas.Max(q => q.Quota)) : item.Quota;
            return quotas;
        }

        private IQueryable<SharedResource> Query()
        {
            return _session.Database.Query<SharedResource>(false);
        }

        private static SharedResourceItem FindItem(SharedResource resource, SharedResourceItemDTO itemDTO)
        {
            // An id match counts only when the DTO carries an id; otherwise the trimmed label is
            // compared ignoring case, so " X86 " finds the item "x86".
            return resource.Items.FirstOrDefault(i => itemDTO.Id != Guid.Empty && i.Id == itemDTO.Id) ??
                   resource.Items.FirstOrDefault(i => string.Equals(i.Label, itemDTO.Label?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The resource's items that the DTOs no longer hold (for an agent, those the agent has a
        /// quota of).
        /// </summary>
        private static IEnumerable<SharedResourceItem> RemovedItems(SharedResource resource, Guid? agentId, IList<SharedResourceItemDTO> items)
        {
            // For an agent, items in which it has no quota entry are never removed, even when the
            // DTOs leave them out.
            return resource.Items.Where(i => (agentId == null || i.GetQuotaItem(agentId.Value) != null) &&
                                             !(items ?? new List<SharedResourceItemDTO>()).Any(dto => FindItem(resource, dto) == i));
        }
    }
}

/*
 * Registers a copying lambda for each entity/DTO pair: projects (full, entity and securable
 * forms), users, shared resources with their items and per-agent quotas, server properties and
 * property collectors. Each lambda fills a DTO handed to it from the entity's fields. Nested
 * collections are filled by calling Mapping<,>.Map for the child pair, so variables, shared
 * resource items and quotas go through their own registered mappings.
 */
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.SharedResources;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Plugins.DTO;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Variables;
using Continua.SharedResources;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua
{
    /// <summary>
    /// The DTO mappings of the core entities: projects, users, shared resources, server properties
    /// and property collectors. Permissions are set by the services after mapping.
    /// </summary>
    public static class CoreDTOMappings
    {
        public static void Configure()
        {
            Mapping<Project, ProjectDTO>.Configure((p, dto) =>
            {
                dto.Id = p.Id;
                dto.Name = p.Name;
                dto.Description = p.Description;
                dto.Slug = p.Slug;
                // Version carries NextBuildNumber, the number the project's next build is given,
                // and is null when that is unset.
                dto.Version = p.NextBuildNumber;
                dto.VersionFormat = p.VersionFormat;
                dto.DecrementBuildNumberOnDiscard = p.DecrementBuildNumberOnDiscard;
                dto.DailyBuildNumberResetNumber = p.DailyBuildNumberResetNumber;
                // Without a variable namespace the id falls back to Guid.Empty.
                dto.VariableNamespaceId = p.Variables?.Id ?? default;
                // Clearing first means the list holds only this project's variables, sorted by
                // name, even if the DTO already held some.
                dto.Variables.Clear();
                dto.Variables.AddRange(Mapping<Variable, VariableDTO>.Map(p.Variables?.Variables.OrderBy(v => v.Name)));
            });

            // The entity and securable forms carry only Id, Name and Slug, as light references to
            // the project.
            Mapping<Project, EntityDTO>.Configure((p, dto) =>
            {
                dto.Id = p.Id;
                dto.Name = p.Name;
                dto.Slug = p.Slug;
            });

            Mapping<Project, SecurableEntityDTO>.Configure((p, dto) =>
            {
                dto.Id = p.Id;
                dto.Name = p.Name;
                dto.Slug = p.Slug;
            });

            // The password stays on the server.
            Mapping<User, UserDTO>.Configure((u, dto) =>
            {
                dto.Id = u.Id;
                dto.UserName = u.UserName;
                dto.FirstName = u.FirstName;
                dto.LastName = u.LastName;
                dto.Email = u.Email;
                dto.Enabled = u.Enabled;
                // IsSystemDefined comes from IsSystem alone, so the guest and anonymous users map
                // as not system-defined here.
                dto.IsSystemDefined = u.IsSystem;
                // Only direct memberships are copied, each as an id/name pair; groups of those
                // groups are not followed.
                dto.Groups.Clear();
                foreach (var group in u.Groups)
                    dto.Groups.Add(new EntityDTO(group.Id, group.Name));
            });

            Mapping<SharedResource, SharedResourceDTO>.Configure((r, dto) =>
            {
                dto.Id = r.Id;
                dto.Namespace = r.Namespace;
                dto.Name = r.Name;
                dto.Key = r.Key;
                dto.Type = r.Type;
                dto.ForAgent = r.ForAgent;
                dto.AllowAutomaticLabelCreation = r.AllowAutomaticLabelCreation;
                dto.AllowBuildCompletedTriggersToExceededQuota = r.AllowBuildCompletedTriggersToExceededQuota;
                // Items are handed to their own mapping ordered by Label.
                dto.Items = Mapping<SharedResourceItem, SharedResourceItemDTO>.Map(r.Items.OrderBy(i => i.Label));
            });

            Mapping<SharedResourceItem, SharedResourceItemDTO>.Configure((i, dto) =>
            {
                dto.Id = i.Id;
                dto.Label = i.Label;
                dto.Quota = i.Quota;
                dto.ForAgent = i.ForAgent;
                dto.ReadLocksAcquired = i.ReadLocksAcquired;
                dto.WriteLockAcquired = i.WriteLockAcquired;
                // Per-agent quotas are mapped in the order the item holds them.
                dto.Quotas = Mapping<SharedResourceItemQuota, SharedResourceItemQuotaDTO>.Map(i.Quotas);
            });

            Mapping<SharedResourceItemQuota, SharedResourceItemQuotaDTO>.Configure((q, dto) =>
            {
                dto.Id = q.Id;
                dto.AgentId = q.AgentId;
                dto.Quota = q.Quota;
                dto.ReadLocksAcquired = q.ReadLocksAcquired;
                dto.WriteLockAcquired = q.WriteLockAcquired;
            });

            Mapping<ServerProperty, PropertyDTO>.Configure((p, dto) =>
            {
                dto.Id = p.Id;
                dto.Namespace = p.Namespace;
                // The DTO's PropertyName and PropertyType come from the entity's Name and
                // ElementType.
                dto.PropertyName = p.Name;
                dto.Key = p.Key;
                dto.Value = p.Value;
                dto.DefaultOrCollectedValue = p.DefaultOrCollectedValue;
                dto.PropertyType = p.ElementType;
                dto.IsUserCreated = p.IsUserCreated;
                dto.ReadOnly = p.ReadOnly;
                dto.Description = p.Description;
                dto.CollectorId = p.CollectorId;
            });

            // The plug-in goes as its name and settings, as the web edits it; a collector of a fixed
            // plug-in cannot be edited.
            Mapping<PropertyCollector, PropertyCollectorDTO>.Configure((c, dto) =>
            {
                // A new manager is created on every collector mapped.
                var manager = new PlugInManager<PropertyCollectorPlugIn>();
                dto.Id = c.Id;
                dto.Namespace = c.Namespace;
                // When the collector has no description of its own, the plug-in's description is
                // used. If both are missing, the result is null.
                dto.Description = c.Description ?? c.PlugIn?.Description;
                // PropertyNames is never null: with no plug-in it is an empty list.
                dto.PropertyNames = c.PlugIn?.GetPropertyNames().ToList() ?? new System.Collections.Generic.List<string>();
                // The manager is asked only when a plug-in is present. Otherwise the DTO's PlugIn
                // stays null.
                dto.PlugIn = c.PlugIn == null ? null : new PlugInDTO(manager.GetPlugInDescriptionFromInstance(c.PlugIn).Name,
                    manager.GetPlugInPropertiesFromInstance(c.PlugIn).Select(p => new PlugInPropertyDTO(p.Key, p.Value)).ToList());
                dto.RunOn = c.RunOn;
                dto.UserCreated = c.UserCreated;
                dto.IsOverridden = c.IsOverridden;
                // The type test also matches subclasses of NonEditablePropertyCollectorPlugin. A
                // collector with no plug-in is not read-only.
                dto.ReadOnly = c.PlugIn is NonEditablePropertyCollectorPlugin;
            });
        }
    }
}

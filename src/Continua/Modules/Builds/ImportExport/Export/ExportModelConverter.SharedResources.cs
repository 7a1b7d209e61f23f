/*
 * Turns shared resources, their items and per-agent item quotas into ExpandoObject trees for
 * export. Each overload compares its source against a default instance that is created on first
 * use and kept in a field shared across calls. It writes a property only when the value differs
 * from that default or when _emitDefaults is set, so the output stays sparse. A resource nests its
 * items, and a full item nests its quotas; an item converted with asReference writes only its
 * resource's key instead.
 */
using System;
using System.Dynamic;
using System.Linq;
using Continua.Shared.Extensions;
using Continua.SharedResources;

namespace Continua.Modules.Builds.ImportExport.Export;

/// <summary>
/// Converter class responsible for converting model to a dynamic model.
/// </summary>
public partial class ExportModelConverter
{
    #region Shared Resources

    /// <summary>
    /// Convert a shared resource model to a dynamic model.
    /// </summary>
    /// <param name="sharedResource">The shared resource to convert.</param>
    /// <returns>The dynamic object representing the converted shared resource.</returns>
    private dynamic ToDynamicModel(SharedResource sharedResource)
    {
        dynamic dynamic = new ExpandoObject();

        // Created once and reused by later calls, including by the item overload, because ??= only
        // assigns while the field is still null.
        _defaultSharedResource ??= new SharedResource();
        if (_emitDefaults || sharedResource.ForAgent != _defaultSharedResource.ForAgent)
            dynamic.ForAgent = sharedResource.ForAgent;
        // Items are sorted by Label so the output order is stable; labels "B" and "A" come out as
        // "A" then "B". Null results from the item overload are dropped by the Where.
        if (_emitDefaults || !sharedResource.Items.IsNullOrEmpty(false))
            dynamic.Items = sharedResource.Items.OrderBy(x => x.Label).Select(x => ToDynamicModel(x))
                .Where(x => x != null).ToList();
        // Name and Namespace are written unconditionally, so even a resource equal to the default
        // keeps them in the output.
        dynamic.Name = sharedResource.Name;
        dynamic.Namespace = sharedResource.Namespace;
        if (_emitDefaults || sharedResource.Type != _defaultSharedResource.Type)
            dynamic.Type = sharedResource.Type;
        if (_emitDefaults || sharedResource.AllowAutomaticLabelCreation !=
            _defaultSharedResource.AllowAutomaticLabelCreation)
            dynamic.AllowAutomaticLabelCreation = sharedResource.AllowAutomaticLabelCreation;
        if (_emitDefaults || sharedResource.AllowBuildCompletedTriggersToExceededQuota != _defaultSharedResource.AllowBuildCompletedTriggersToExceededQuota)
            dynamic.AllowBuildCompletedTriggersToExceededQuota = sharedResource.AllowBuildCompletedTriggersToExceededQuota;
        return dynamic;
    }

    #endregion

    #region Shared Resource Items

    private dynamic ToDynamicModel(SharedResourceItemQuota sharedResourceItemQuota)
    {
        dynamic dynamic = new ExpandoObject();

        _defaultSharedResourceItemQuota ??= new SharedResourceItemQuota();
        // Host names are compared with IsNotEquivalentText rather than plain !=, so whether they
        // count as different follows that helper's rules.
        if (_emitDefaults || IsNotEquivalentText(sharedResourceItemQuota.AgentHostName,
            _defaultSharedResourceItemQuota.AgentHostName))
            dynamic.AgentHostName = sharedResourceItemQuota.AgentHostName;
        if (_emitDefaults || sharedResourceItemQuota.AgentPort != _defaultSharedResourceItemQuota.AgentPort)
            dynamic.AgentPort = sharedResourceItemQuota.AgentPort;
        if (_emitDefaults || sharedResourceItemQuota.Quota != _defaultSharedResourceItemQuota.Quota)
            dynamic.Quota = sharedResourceItemQuota.Quota;
        return dynamic;
    }

    /// <summary>
    /// Convert a shared resource item to a dynamic model.
    /// </summary>
    /// <param name="sharedResourceItem">The shared resource item to convert.</param>
    /// <param name="asReference">Whether to write the item as a reference to its shared resource.</param>
    /// <returns>The dynamic object representing the converted shared resource item.</returns>
    private dynamic ToDynamicModel(SharedResourceItem sharedResourceItem,
        bool asReference = false)
    {
        dynamic dynamic = new ExpandoObject();

        _defaultSharedResourceItem ??= new SharedResourceItem();
        _defaultSharedResource ??= new SharedResource();

        // A null item yields null, which the callers' Where filters remove from their lists.
        if (sharedResourceItem == null)
            return null;

        if (_emitDefaults || sharedResourceItem.ForAgent != _defaultSharedResourceItem.ForAgent)
            dynamic.ForAgent = sharedResourceItem.ForAgent;
        if (_emitDefaults || IsNotEquivalentText(sharedResourceItem.Label, _defaultSharedResourceItem.Label))
            dynamic.Label = sharedResourceItem.Label;
        // As a reference, only the resource key is written and Quota and Quotas are left out, so
        // the item points back at its resource without repeating its data.
        if (asReference)
        {
            // When SharedResource is null, nothing is written unless _emitDefaults is set; in that
            // case the null-conditional writes a null key.
            if (_emitDefaults || (sharedResourceItem.SharedResource != null &&
                IsNotEquivalentText(sharedResourceItem.SharedResource.Key, _defaultSharedResource.Key)))
                dynamic.SharedResourceKey = sharedResourceItem.SharedResource?.Key;
        }
        else
        {
            if (_emitDefaults || sharedResourceItem.Quota != _defaultSharedResourceItem.Quota)
                dynamic.Quota = sharedResourceItem.Quota;
            // Quotas are ordered by their Quota value, so quotas 5 and 2 are emitted as 2 then 5.
            if (_emitDefaults || !sharedResourceItem.Quotas.IsNullOrEmpty(false))
                dynamic.Quotas = sharedResourceItem.Quotas.OrderBy(q => q.Quota)
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null).ToList();
        }

        return dynamic;
    }

    #endregion
}

/*
 * Exposes one build configuration's cached state as a queryable descriptor: id, name, a
 * caller-supplied description, build counts in several states, and summaries of the last started
 * and last finished builds. Each value is wrapped in a text, numeric or build-summary descriptor
 * and registered under a member name. A null configuration yields empty strings, zero counts and
 * build summaries built from null.
 */
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Querying;

public class ConfigurationCacheDescriptor : DynamicDescriptor
{
    /// <summary>
    /// Chains with both arguments null, so every member holds its empty or zero value; the
    /// descriptor's own description is set after the chained constructor has run.
    /// </summary>
    public ConfigurationCacheDescriptor() : this(null, null)
    {
        Description = "Details of current configuration";
    }

    public ConfigurationCacheDescriptor(ConfigCacheItem config, string description)
    {
        var idDescriptor = new TextDescriptor(config != null ? config.Id.ToString() : "")
        {
            Description = "A unique identifier for this configuration"
        };
        RegisterMember("Id", idDescriptor);
        var nameDescriptor = new TextDescriptor(config != null ? config.Name : "")
        {
            Description = "The name of this configuration"
        };
        RegisterMember("Name", nameDescriptor);
        var descriptionDescriptor = new TextDescriptor(description ?? "")
        {
            Description = "The description of this configuration"
        };
        RegisterMember("Description", descriptionDescriptor);
        var runningBuildDescriptor = new NumericDescriptor(config != null ? config.RunningCount : 0)
        {
            Description = "The number of running builds for this configuration"
        };
        // Both names are bound to the same descriptor instance, so they always report the same
        // count; only the first registration passes true.
        RegisterMember("RunningBuilds", runningBuildDescriptor, true);
        RegisterMember("RunningBuildCount", runningBuildDescriptor);
        // Kept in a local because it is summed again for the combined initialising-or-queued
        // count.
        var queuedBuildCount = config != null ? config.QueuedCount : 0;
        var queuedBuildDescriptor = new NumericDescriptor(queuedBuildCount)
        {
            Description = "The number of queued builds for this configuration"
        };
        RegisterMember("QueuedBuilds", queuedBuildDescriptor, true);
        RegisterMember("QueuedBuildCount", queuedBuildDescriptor);
        var initialisingBuildCount = config != null ? config.InitialisingCount : 0;
        var initialisingBuildDescriptor = new NumericDescriptor(initialisingBuildCount)
        {
            Description = "The number of initialising builds for this configuration"
        };
        RegisterMember("InitialisingBuilds", initialisingBuildDescriptor, true);
        RegisterMember("InitialisingBuildCount", initialisingBuildDescriptor);
        
        // For example, 3 queued plus 2 initialising gives 5; with a null configuration both are 0.
        var initialisingOrQueuedCount = queuedBuildCount + initialisingBuildCount;
        // Reassigning the variable does not affect the earlier registrations, which keep the
        // previous instance.
        initialisingBuildDescriptor = new NumericDescriptor(initialisingOrQueuedCount)
        {
            Description = "The number of initialising or queued builds for this configuration"
        };
        RegisterMember("InitialisingOrQueuedBuildCount", initialisingBuildDescriptor);
        
        initialisingBuildDescriptor = new NumericDescriptor(config != null ? config.PendingPromotionCount : 0)
        {
            Description = "The number of builds pending promotion for this configuration"
        };
        RegisterMember("PendingPromotionBuildCount", initialisingBuildDescriptor);

        // With no configuration the null-conditional passes null rather than throwing.
        var lastFinishedBuildDescriptor = new BuildSummaryDescriptor(config?.LastFinishedBuild)
        {
            Description = "The last build to finish for this configuration"
        };
        RegisterMember("LastFinishedBuild", lastFinishedBuildDescriptor);

        var lastBuildDescriptor = new BuildSummaryDescriptor(config?.LastBuild)
        {
            Description = "The last build to start for this configuration"
        };
        RegisterMember("LastBuild", lastBuildDescriptor);

        // Name is the member used when the descriptor is referenced without a member.
        DefaultMember = "Name";
    }
}

/*
 * Holds what the queue dialog shows for a build, and the id, priority, comment and skip options
 * posted back to queue it again.
 */
using System;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The queue dialog of a build: what it shows, and the options posted back to requeue.
    /// </summary>
    public class QueueBuildModel
    {
        /// <summary>
        /// Starts Priority at Normal, so a model built this way without a priority queues at normal
        /// priority; SkipQueueConditions and IgnoreMissingRepos start false.
        /// </summary>
        public QueueBuildModel()
        {
            Priority = BuildPriority.Normal;
        }

        /// <summary>
        /// Runs the parameterless constructor first, then replaces its Normal priority with the
        /// build's own. Both build and configuration are dereferenced, so neither may be null.
        /// </summary>
        public QueueBuildModel(BuildDTO build, ConfigurationDTO configuration, bool canSkipConditions) : this()
        {
            Build = build;
            Configuration = configuration;
            CanSkipConditions = canSkipConditions;
            BuildId = build.Id;
            ConfigurationId = configuration.Id;
            Priority = build.Priority;
            Comment = build.StartComment;
        }

        public BuildDTO Build { get; set; }

        public ConfigurationDTO Configuration { get; set; }

        public bool CanSkipConditions { get; set; }

        public int BuildId { get; set; }

        public Guid ConfigurationId { get; set; }

        public bool SkipQueueConditions { get; set; }

        public bool IgnoreMissingRepos { get; set; }

        public BuildPriority Priority { get; set; }

        public string Comment { get; set; }
    }
}

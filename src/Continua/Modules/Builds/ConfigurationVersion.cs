/*
 * Represents one numbered snapshot of a configuration's stages, build event handlers and source
 * checkout location. When the configuration already has a Latest version, a new snapshot starts as
 * a copy of it. The checkout location is always copied, and stages and handlers are copied unless
 * copyCollections is false, each through Copy so it belongs to the new snapshot.
 * CopyForNewConfiguration pushes this snapshot's contents into another configuration's Latest
 * version instead.
 */
namespace Continua.Modules.Builds
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using Continua.Core.Entities;
    using Continua.Core.EntityInterfaces;
    using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.EventHandlers.Entities;

    public class ConfigurationVersion : Entity<ConfigurationVersion>, IVersioned<ConfigurationVersion>
    {
        /// <summary>
        /// Chains to version 1 with no configuration, so nothing is copied and both lists start
        /// empty.
        /// </summary>
        public ConfigurationVersion()
            : this(null, 1)
        {
        }

        public ConfigurationVersion(Configuration configuration, bool copyCollections = true)
            : this(configuration, 1, copyCollections)
        {
        }

        /// <summary>
        /// The version number is stored as given; nothing here checks it against the
        /// configuration's existing versions.
        /// </summary>
        public ConfigurationVersion(Configuration configuration, int version, bool copyCollections = true)
        {
            this.Version = version;
            this.Configuration = configuration;
            this.Stages = new List<StageDefinition>();
            this.BuildEventHandlers = new List<BuildEventHandler>();
            // With no configuration or no Latest there is nothing to copy from, so the lists stay
            // empty and SourceCheckoutLocation stays unset.
            if(this.Configuration != null && this.Configuration.Latest != null)
            {
                this.CopyOverProperties(copyCollections);
            }
        }

        public virtual SourceCheckoutLocation SourceCheckoutLocation { get; set; }

        [Required]
        public virtual Configuration Configuration { get; set; }

        public virtual int Version { get; set; }

        public virtual IList<StageDefinition> Stages { get; set; }

        public virtual IList<BuildEventHandler> BuildEventHandlers { get; set; }

        protected virtual void CopyOverProperties(bool copyCollections)
        {
            this.SourceCheckoutLocation = this.Configuration.Latest.SourceCheckoutLocation;

            // With copyCollections false only the checkout location carries over, and Stages and
            // BuildEventHandlers stay empty.
            if (!copyCollections) return;
            // Copy over all build event handlers
            if (this.Configuration.Latest.BuildEventHandlers != null)
            {
                foreach (var buildEventHandler in this.Configuration.Latest.BuildEventHandlers)
                {
                    var newBuildHandler = buildEventHandler.Copy(this);
                    this.BuildEventHandlers.Add(newBuildHandler);
                }
            }
            
            // Copy over all stage definitions
            if (this.Configuration.Latest.Stages != null)
            {
                foreach (var stage in this.Configuration.Latest.Stages)
                {
                    var newStage = stage.Copy(this);
                    this.Stages.Add(newStage);
                }
            }
        }

        public virtual ConfigurationVersion CopyForNewConfiguration(Configuration newConfig)
        {
            // Copy into the latest version of the new configuration
            var newVersion = newConfig.Latest;
            newVersion.SourceCheckoutLocation = this.SourceCheckoutLocation;
            foreach(var stage in this.Stages)
            {
                var newStage = stage.Copy(newVersion);
                // CloneEditId takes the source stage's StageEditId, or its Id when that edit id is
                // empty, and the copy's own StageEditId is cleared.
                newStage.CloneEditId = stage.StageEditId == Guid.Empty ? stage.Id : stage.StageEditId;
                newStage.StageEditId = Guid.Empty;
                newVersion.Stages.Add(newStage);
            }

            // Archived handlers are left out here, while every stage above is copied.
            foreach (var eventHandler in this.BuildEventHandlers.Where(eh => !eh.Archived))
            {
                var newHandler = eventHandler.Copy(newVersion);
                newHandler.CloneId = Guid.Empty;
                newVersion.BuildEventHandlers.Add(newHandler);
            }

            return newVersion;
        }
    }
}

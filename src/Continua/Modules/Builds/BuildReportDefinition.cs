using System;
using System.Collections.Generic;
using Continua.Core.Entities;
using Continua.Modules.Builds;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Defines a BuildReportDefinition belonging to a particular <see cref="Configuration"/>.
    /// </summary>
    public class BuildReportDefinition : Entity<BuildReportDefinition>
    {
        /// <summary>
        /// Empty constructor used by NHibernate. 
        /// </summary>
        public BuildReportDefinition()
        {            
        }

        /// <summary>
        /// Constructs a BuildReportDefinition
        /// </summary>
        /// <param name="config">The <see cref="Configuration"/> for the BuildReportDefinition</param>
        /// <param name="name">The name of the BuildReportDefinition</param>
        /// <param name="description">The description of the BuildReportDefinition</param>
        /// <param name="filename">The name of the file to use as a BuildReportDefinition</param>
        /// <param name="enabled">Whether the BuildReportDefinition should be enabled to run</param>
        /// <param name="archived">Whether the BuildReportDefinition should be archived</param>
        public BuildReportDefinition(Configuration config, string name, string description, string filename, bool enabled, bool archived, int runOrder, string includeFiles)
        {
            // Configuration has a protected setter, so this constructor is the only public way to
            // attach a definition to a configuration; placing it on another configuration goes
            // through Copy.
            Configuration = config;
            Name = name;
            Description = description;
            Filename = filename;
            Enabled = enabled;
            Archived = archived;
            // RunOrder is stored unchecked here; the Range attribute applies only when the entity
            // is validated, so a negative value passes through this constructor.
            RunOrder = runOrder;
            // The stamp is taken here in UTC, so every instance built through this constructor,
            // including one made by Copy, gets its own creation time rather than the source's.
            Created = DateTime.UtcNow;
            // The newline-separated patterns are kept as one string and not split or checked here;
            // null is accepted because the property is not Required.
            IncludeFiles = includeFiles;
        }

        /// <summary>
        /// The name of the BuildReportDefinition.
        /// </summary>
        [Required]
        [StringLength(128)]
        [System.ComponentModel.DataAnnotations.RegularExpression("^(?:\\w|\\w[\\w \\{\\-\\}\\.\\(\\)\\:]*[\\w\\{\\-\\}\\.\\(\\)\\:]+)$", ErrorMessage = " must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
        public virtual string Name { get; set; }

        /// <summary>
        /// An optional configuration description
        /// </summary>
        [StringLength(1024)]
        public virtual string Description { get; set; }

        /// <summary>
        /// The filename of the BuildReportDefinition to be ran
        /// </summary>
        [Required]
        [StringLength(1024)]
        public virtual string Filename { get; set; }

        /// <summary>
        /// The configuration this BuildReportDefinition belongs to
        /// </summary>
        [Required]
        public virtual Configuration Configuration { get; protected set; }

        /// <summary>
        /// If the BuildReportDefinition is enabled to be ran
        /// </summary>
        public virtual bool Enabled { get; set; }

        /// <summary>
        /// What order the BuildReportDefinition should run amongst other BuildReportDefinitions on the <see cref="Configuration"/>. 0 or higher.
        /// </summary>
        [Range(0, int.MaxValue)]
        public virtual int RunOrder { get; set; }

        /// <summary>
        /// Date and time BuildReportDefinition was created.
        /// This is the date/time is UTC.
        /// </summary>
        public virtual DateTime? Created{ get; set; }

        /// <summary>
        /// List of newline-separated file path wildcard patterns used to determine which files in the requested source
        /// directory should be included for running the BuildReportDefinition
        /// </summary>
        [StringLength(10 * 1024 * 1024)]
        public virtual string IncludeFiles { get; set; }

        #region Functionality
        /// <summary>
        /// Returns a copy of the object.
        /// </summary>
        /// <param name="config">The configuration</param>
        /// <returns>A copy of the BuildReportDefinition</returns>
        public virtual BuildReportDefinition Copy(Configuration config)
        {
            // The copy is a new instance owned by the given configuration and shares none of this
            // object's identity. All other settings carry over, and Created is set afresh by the
            // constructor.
            return new BuildReportDefinition(config, Name, Description, Filename, Enabled, Archived, RunOrder, IncludeFiles);
        }
        #endregion
    }
}

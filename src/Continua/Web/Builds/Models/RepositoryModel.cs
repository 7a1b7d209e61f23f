using PlugIns = Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Repository data transfer object with additional information for the Home Page
    /// </summary>
    public class RepositoryModel : RepositoryDTO
    {
        /// <summary>
        /// Constructor for <see cref="RepositoryModel"/>
        /// </summary>
        /// <param name="dto"></param>
        public RepositoryModel(RepositoryDTO dto)
        {
            // Every value is copied across from the given DTO. A member added to RepositoryDTO
            // later stays at its default here unless it is also added to this list.
            Configuration = dto.Configuration;
            // Configuration and Configurations are both copied, so a repository keeps its single
            // configuration scope and its wider list of configurations on the model.
            Configurations = dto.Configurations;
            Description = dto.Description;
            Id = dto.Id;
            OldId = dto.OldId;
            IssueTrackerName = dto.IssueTrackerName;
            Name = dto.Name;
            IsErrored = dto.IsErrored;
            IsInitialized = dto.IsInitialized;
            IsInDowntimePeriod = dto.IsInDowntimePeriod;
            IsBusy = dto.IsBusy;
            Status = dto.Status;
            PlugIn = dto.PlugIn;
            Project = dto.Project;
            // TransportContext is carried over as it stands so that the page sends back the same
            // context the DTO held.
            TransportContext = dto.TransportContext;
            Enabled = dto.Enabled;
            IsBranchAware = dto.IsBranchAware;
            // Interval is copied with the rest; the link, count and changeset members below are
            // not taken from the DTO and stay empty or zero until the caller sets them.
            Interval = dto.Interval;
        }

        /// <summary>
        /// External projects that are using the repository (added to the title)
        /// </summary>
        public string UsedBy { get; set; }

        /// <summary>
        /// Hyper reference for editing
        /// </summary>
        public string EditHref { get; set; }

        /// <summary>
        /// Hyper reference for deleting
        /// </summary>
        public string DeleteHref { get; set; }

        /// <summary>
        /// Hyper reference allowing the Age of the repository information to be updated.
        /// </summary>
        public string CheckHref { get; set; }

        /// <summary>
        /// Hyper reference for opening Mappings Dialog
        /// </summary>
        public string MappingsHref { get; set; }

        /// <summary>
        /// Style of the Mappings cog (enabled or not enabled)
        /// </summary>
        public string MappingsDisplayStyle { get; set; }
        
        /// <summary>
        /// Hyper reference for going to the Event Log.
        /// </summary>
        public string EventLogHref { get; set; }

        /// <summary>
        /// Hyper reference for moving definition to a project
        /// </summary>
        public string UpdateScopeToProjectHref { get; set; }

        /// <summary>
        /// Hyper reference for moving definition to a configuration
        /// </summary>
        public string UpdateScopeToConfigHref { get; set; }

        /// <summary>
        /// Hyper reference for moving definition to global
        /// </summary>
        public string UpdateScopeToGlobalHref { get; set; }

        /// <summary>
        /// Whether the UI is starting with this repository selected
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Last updated since Epoch
        /// </summary>
        public string LastCheckedString { get; set; }

        /// <summary>
        /// Last updated in human-friendly format
        /// </summary>
        public string LastCheckedHumanised { get; set; }

        /// <summary>
        /// Last updated in ticks since Epoch
        /// </summary>
        public long LastCheckedTicks { get; set; }

        /// <summary>
        /// Human-friendly text for <see cref="Status"/>
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// System of icon used (used to identify in script how to handle)
        /// </summary>
        public string IconType { get; set; }

        /// <summary>
        /// URL for Continua logo icon
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Number of changesets currently available for repository
        /// </summary>
        public int ChangesetCount { get; set; }

        /// <summary>
        /// Number of branches currently available for repository
        /// </summary>
        public int BranchCount { get; set; }

        /// <summary>
        /// Number of tags currently available for repository
        /// </summary>
        public int TagCount { get; set; }

        /// <summary>
        /// Date of latest changeset
        /// </summary>
        public string LatestChangesetCreated { get; set; }

        /// <summary>
        /// Latest changeset comment
        /// </summary>
        public string LatestChangesetComment { get; set; }

        /// <summary>
        /// Latest changeset branch name
        /// </summary>
        public string LatestBranchDisplayName { get; set; }
    }
}

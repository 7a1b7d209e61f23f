/*
 * View model for one agent row. It copies the fields of a slim agent DTO into its own inherited
 * properties, so the row can be bound like the DTO. The links, humanised texts and version
 * comparison it also holds are not worked out here; the code that builds the row must set them
 * after construction.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// An agent row of the agents pages, with its texts and the links of its actions.
    /// </summary>
    public class AgentModel : RegisteredAgentSlimDTO
    {
        /// <summary>
        /// Only the properties listed here are copied; any other inherited property keeps its
        /// default value.
        /// </summary>
        public AgentModel(RegisteredAgentSlimDTO dto)
        {
            AgentId = dto.AgentId;
            Address = dto.Address;
            Hostname = dto.Hostname;
            Port = dto.Port;
            Version = dto.Version;
            Name = dto.Name;
            Authorization = dto.Authorization;
            LastActive = dto.LastActive;
            Status = dto.Status;
            MaxConcurrentStages = dto.MaxConcurrentStages;
            ConditionCount = dto.ConditionCount;
            PropertyCount = dto.PropertyCount;
            FaultCount = dto.FaultCount;
            SharedResourceCount = dto.SharedResourceCount;
            ConditionsEnabled = dto.ConditionsEnabled;
            Faults = dto.Faults;
        }

        public string ViewHref { get; set; }

        public string UnauthoriseHref { get; set; }

        public string AuthoriseHref { get; set; }

        public string DeleteHref { get; set; }

        public string EditConcurrentStagesHref { get; set; }

        /// <summary>
        /// This is not derived from Authorization in the constructor; it stays false until the
        /// caller sets it.
        /// </summary>
        public bool IsAuthorised { get; set; }

        public string AuthorisedBy { get; set; }

        public string AuthorisedDateHumanised { get; set; }

        public string MaxConcurrentStagesPrinted { get; set; }

        public string LastActiveHumanised { get; set; }

        public string LastActiveString { get; set; }

        public string ContinuaServerVersion { get; set; }

        /// <summary>
        /// "agent" or "server": which of the two runs the older version.
        /// </summary>
        public string LowestVersion { get; set; }
    }
}

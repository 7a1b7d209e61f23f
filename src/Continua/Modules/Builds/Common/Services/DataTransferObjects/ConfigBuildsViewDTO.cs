/*
 * Groups one configuration's builds by state (running, queued, initialising, pending promotion and
 * completed) next to four counters, on top of the fields inherited from ConfigViewBaseDTO. The
 * constructor sets nothing, so every list is null and every count is zero until the producer fills
 * them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Contains a list of lists of recent builds for a particular configuration
    /// </summary>
    [DataContract]
    public class ConfigBuildsViewDTO : ConfigViewBaseDTO
    {
        public ConfigBuildsViewDTO()
        {
        }
        
        [DataMember(Order = 30)]
        public IList<BuildDTO> RunningBuilds
        {
            get;
            set;
        }
        
        [DataMember(Order = 31)]
        public IList<BuildDTO> QueuedBuilds
        {
            get;
            set;
        }
        
        [DataMember(Order = 32)]
        public IList<BuildDTO> InitialisingBuilds
        {
            get;
            set;
        }
        
        [DataMember(Order = 33)]
        public IList<BuildDTO> PendingPromotionBuilds
        {
            get;
            set;
        }

        /// <summary>
        /// Total, Completed, Success and Failed are set independently of the lists. Nothing here
        /// keeps them equal to any list's Count, so consumers should not derive one from the other.
        /// </summary>
        [DataMember(Order = 34)]
        public int Total
        {
            get;
            set;
        }
        
        [DataMember(Order = 35)]
        public int Completed
        {
            get;
            set;
        }
        
        [DataMember(Order = 36)]
        public int Success
        {
            get;
            set;
        }
        
        [DataMember(Order = 37)]
        public int Failed
        {
            get;
            set;
        }
        
        [DataMember(Order = 38)]
        public IList<BuildDTO> CompletedBuilds
        {
            get;
            set;
        }
    }
}

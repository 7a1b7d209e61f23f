/*
 * Describes one configuration with its running, queued and initialising build lists, its last
 * finished build and its statistics, added to the ConfigViewBaseDTO fields. Every member starts
 * null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
	/// <summary>
	/// Contains a list of lists of recent builds for a particular configuration
	/// </summary>
	[DataContract]
	public class ConfigListViewDTO : ConfigViewBaseDTO
	{
        public ConfigListViewDTO()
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

        /// <summary>
        /// Order jumps from 32 to 37 here. Data contract ordering only sorts by these numbers, so
        /// the gap is harmless.
        /// </summary>
        [DataMember(Order = 37)]
	    public BuildDTO LastFinishedBuild
        {
            get;
            set;
        }
                
	    [DataMember(Order = 38)]
	    public ConfigurationStatisticsDTO Statistics
	    {
	        get; 
            set;
	    }
	}
}

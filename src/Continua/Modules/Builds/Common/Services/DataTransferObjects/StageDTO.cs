/*
 * Reports one stage of a build run: its timing, state, agent, metrics, and who promoted or
 * requeued it. Most members are serialized data members. Elapsed is computed on each read from
 * Started and Finished and is not marked as a data member, so it is not part of the serialized
 * contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class StageDTO : DataTransferObject
    {
        public StageDTO()
        {
            // Metrics starts as an empty list when built with new, so adding gathered metrics
            // needs no null check.
            Metrics = new List<MetricTotalDTO>();
        }

        [DataMember(Order = 1)]
        [System.ComponentModel.Description("Unique identifier for this stage")]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        [System.ComponentModel.Description("Unique identifier for the definition of this stage")]
        public Guid DefinitionId { get; set; }

        [DataMember(Order = 3)]
        [System.ComponentModel.Description("Stage name")]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        [System.ComponentModel.Description("When this stage started")]
        public DateTime? Started { get; set; }

        [DataMember(Order = 5)]
        [System.ComponentModel.Description("When this stage finished")]
        public DateTime? Finished { get; set; }

        [DataMember(Order = 6)]
        [System.ComponentModel.Description("Stage running order")]
        public int Order { get; set; }

        [DataMember(Order = 7)]
        [System.ComponentModel.Description("The current state of this stage in the build process")]
        public BuildState State { get; set; }

        /// <summary>
        /// Agent holds the selected agent's reference while AgentName holds its name; neither is
        /// set from the other here.
        /// </summary>
        [DataMember(Order = 8)]
        public EntityDTO Agent { get; set; }

        [DataMember(Order = 9)]
        [System.ComponentModel.Description("The name of the agent selected to run this stage on")]
        public string AgentName { get; set; }

        [DataMember(Order = 10)]
        [System.ComponentModel.Description("The metrics gathered by this stage")]
        public IList<MetricTotalDTO> Metrics { get; set; }

        [DataMember(Order = 11)]
        [System.ComponentModel.Description("How long the previous execution of this stage definition took to run")]
        public TimeSpan? PreviousDuration { get; set; }

        [DataMember(Order = 12)]
        public DateTime? TimeStamp { get; set; }

        [DataMember(Order = 13)]
        [System.ComponentModel.Description("True if this is a special stage used for executing system processes such as build event handlers")]
        public bool IsSpecial { get; set; }

        [DataMember(Order = 14)]
        [System.ComponentModel.Description("The user that promoted this stage")]
        public LightweightUserDTO PromotedBy { get; set; }

        [DataMember(Order = 15)]
        [System.ComponentModel.Description("True if this any warnings were logged by this stage")]
        public bool HasWarnings { get; set; }

        /// <summary>
        /// There are three cases: not started gives zero, started but not finished measures up to
        /// now, and finished gives the fixed span. For example, Started 10:00 and Finished 10:05:30
        /// gives 5 minutes 30 seconds. A stage started at 10:00 and read at 10:02 gives 2 minutes,
        /// and that value grows on every read.
        /// </summary>
        [System.ComponentModel.Description("How long this stage has been executing")]
        public TimeSpan Elapsed
        {
            get
            {
                if (!(Started.HasValue))
                {
                    return TimeSpan.Zero;
                }
                else if (!(Finished.HasValue))
                {
                    // Subtracts from DateTime.UtcNow, so Started must hold UTC time for a running
                    // stage's span to be correct.
                    return DateTime.UtcNow - Started.Value;
                }

                // There is no clamping, so a Finished earlier than Started yields a negative span.
                return Finished.Value - Started.Value;
            }
        }

        [DataMember(Order = 16)]
        public bool Restartable { get; set; }

        [DataMember(Order = 17)]
        [System.ComponentModel.Description("The user that requeued this stage")]
        public LightweightUserDTO RequeuedBy { get; set; }

        /// <summary>
        /// RequeueCount and RequeuedBy are independent properties; nothing here increments the
        /// count.
        /// </summary>
        [DataMember(Order = 18)]
        [System.ComponentModel.Description("The number of times this stage has been requeued")]
        public int RequeueCount { get; set; }

        [DataMember(Order = 19)]
        public StageRequeueEnabledEnum RequeueEnabled { get; set; }
    }
}

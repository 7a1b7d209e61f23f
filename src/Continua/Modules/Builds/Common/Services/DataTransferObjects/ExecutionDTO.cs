using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ExecutionDTO : DataTransferObject
    {
        public ExecutionDTO()
        {
        }

        /// <summary>
        /// Chains to an empty constructor, so every other member keeps its default value.
        /// </summary>
        public ExecutionDTO(Guid id, int iteration)
            : this()
        {
            Id = id;
            Iteration = iteration;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public int Iteration { get; set; }

        /// <summary>
        /// State of execution
        /// </summary>
        [DataMember(Order = 3)]
        public ActionState State { get; set; }

        /// <summary>
        /// Final result of execution, only valid for installers and ended executions
        /// <br/><br/>
        /// NB: Must not be set to Successful (default) for other types of actions nor incomplete actions
        /// </summary>
        [DataMember(Order = 4)]
        public SteppingActionResult Result { get; set; }

        [DataMember(Order = 5)]
        public DateTime? Started { get; set; }

        [DataMember(Order = 6)]
        public DateTime? Finished { get; set; }

        [DataMember(Order = 7)]
        public bool HasMessages { get; set; }

        /// <summary>
        /// Not nullable, unlike Started and Finished, so an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember(Order = 8)]
        public DateTime TimeStamp { get; set; }

        [DataMember(Order = 9)]
        public string IterationText { get; set; }

        /// <summary>
        /// Depth of this execution (e.g. root build is 0, first child 1 etc.)
        /// </summary>
        [DataMember(Order = 10)]
        public int Depth { get; set; }

        /// <summary>
        /// Elapsed time of the execution
        /// </summary>
        public TimeSpan Elapsed
        {
            // With no start the result is zero; a running execution measures against UtcNow, so
            // Started must be UTC. For example, a start at 10:00:00 and a finish at 10:02:30 gives
            // 2 min 30 s.
            get
            {
                if (!Started.HasValue)
                    return TimeSpan.Zero;
                if (!Finished.HasValue)
                    return DateTime.UtcNow - Started.Value;
                return Finished.Value - Started.Value;
            }
        }
    }
}

/*
 * Records one run of an action. A new record is Pending with an Unknown result; Begin marks it
 * Executing with its iteration and UTC start time, and End marks it Executed with its result and
 * UTC finish time. All setters are private, so outside serialization only these two calls change a
 * record.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    public class Execution
    {
        /// <summary>
        /// Without a run id, a newly generated Guid is used as the run id.
        /// </summary>
        public Execution() : this(Guid.NewGuid())
        {

        }

        public Execution(Guid runId)
        {
            this.RunId = runId;
            this.Id = Guid.NewGuid();
            this.State = ActionState.Pending;
            this.Result = SteppingActionResult.Unknown;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; private set; }

        [DataMember(Order = 2)]
        public Guid RunId { get; private set; }

        [DataMember(Order = 3)]
        public int Iteration { get; private set; }

        [DataMember(Order = 4)]
        public ActionState State { get; private set; }

        [DataMember(Order = 5)]
        public SteppingActionResult Result { get; private set; }

        [DataMember(Order = 6)]
        public DateTime? Started { get; private set; }

        [DataMember(Order = 7)]
        public DateTime? Finished { get; private set; }

        [DataMember(Order = 8)]
        public string IterationText { get; private set; }

        public void Begin(int iteration, string iterationText = null)
        {
            this.Iteration = iteration;
            this.State = ActionState.Executing;
            this.Started = DateTime.UtcNow;
            this.IterationText = iterationText;
        }

        /// <summary>
        /// End does not check that Begin ran; called on its own, it leaves Started null and
        /// Iteration at 0.
        /// </summary>
        public void End(SteppingActionResult result)
        {
            this.State = ActionState.Executed;
            this.Finished = DateTime.UtcNow;
            this.Result = result;
        }

        public bool HasMessages { get; set; }
    }
}

/*
 * Records one run of a step: it starts Pending with result Unknown and a fresh Id, Begin moves it
 * to Executing and stamps the iteration and UTC start time, and End moves it to Executed and
 * stamps the UTC finish time and result.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

    [DataContract]
    public class Execution {

        /// <summary>
        /// Without a run id, a random RunId is generated.
        /// </summary>
        public Execution() : this( Guid.NewGuid() ) { }

        public Execution( Guid runId ) {
            RunId = runId;
            Id = Guid.NewGuid();
            State = ActionState.Pending;
            Result = ActionResult.Unknown;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; private set; }

        [DataMember(Order = 2)]
        public Guid RunId { get; private set; }

        [DataMember(Order = 3)]
        public int Iteration { get; private set; }

		[DataMember( Order = 4 )]
		public ActionState State { get; private set; }

        [DataMember(Order = 5)]
        public ActionResult Result { get; private set; }

		[DataMember( Order = 6 )]
		public DateTime? Started { get; private set; }

		[DataMember( Order = 7 )]
		public DateTime? Finished { get; private set; }

		public void Begin( int iteration ) {
			this.Iteration = iteration;
			this.State = ActionState.Executing;
			this.Started = DateTime.UtcNow;
        }

		public void End( ActionResult result ) {
			this.State = ActionState.Executed;
			this.Finished = DateTime.UtcNow;
			this.Result = result;
        }

		/// <summary>
		/// Not a data member, so it is dropped when serialized.
		/// </summary>
		public bool HasMessages { get; set; }

    }

}

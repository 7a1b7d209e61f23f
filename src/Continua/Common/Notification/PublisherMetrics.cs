/*
 * Carries a message publisher's queue and throughput statistics as a data contract, with the
 * members serialised in their fixed Order values. The constructor zeroes the counters and
 * averages, and GetHashCode folds every value into one integer.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Notification {
    [DataContract]
    public class PublisherMetrics {
         public PublisherMetrics() {
		     MessagesInQueue = 0;
		     MessagesInRetryQueue = 0;
		     AverageMessageQueueDurationInMilliseconds = 0;
		     AverageMessageSendingDurationInMilliseconds = 0;
		     AverageMessagesSentPerMinute = 0;
		     AverageMessagesSentPerSecond = 0;
		     AverageErrorsPerMinute = 0;
		}

		[DataMember(Order=1)]
		public int MessagesInQueue { get; set; }

		[DataMember(Order=2)]
		public int MessagesInRetryQueue { get; set; }

		[DataMember(Order=3)]
		public double AverageMessagesSentPerSecond { get; set; }

		[DataMember(Order=4)]
		public double AverageMessagesSentPerMinute { get; set; }

		[DataMember(Order=5)]
		public double AverageMessageQueueDurationInMilliseconds { get; set; }

		[DataMember(Order=6)]
		public double AverageMessageSendingDurationInMilliseconds { get; set; }
        
        [DataMember(Order=7)]
		public double PausedForInMilliseconds { get; set; }

		[DataMember(Order=8)]
		public double AverageErrorsPerMinute { get; set; }

        /// <summary>
        /// Starts from the seed 487*31, then for each member in turn multiplies by 31 and adds it.
        /// Doubles are floored to int first, so fractional differences vanish: 1.2 and 1.9 messages
        /// per second both add 1, while -0.5 floors to -1.
        /// </summary>
        public override int GetHashCode() {
            return
                (((((((unchecked(487*31) + MessagesInQueue)*31 +
                      MessagesInRetryQueue)*31 + (int) Math.Floor(AverageMessagesSentPerSecond))*31 +
                    (int) Math.Floor(AverageMessagesSentPerMinute))*31 +
                   (int) Math.Floor(AverageMessageQueueDurationInMilliseconds))*31 +
                  (int) Math.Floor(AverageMessageSendingDurationInMilliseconds))*31 +
                 (int) Math.Floor(PausedForInMilliseconds))*31 + (int) Math.Floor(AverageErrorsPerMinute);
        }
	}
}

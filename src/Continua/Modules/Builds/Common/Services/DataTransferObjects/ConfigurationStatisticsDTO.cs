/*
 * Serializable build counters and two lists of timings, all filled by callers. Nothing here
 * derives one value from another.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigurationStatisticsDTO : DataTransferObject
    {
        public ConfigurationStatisticsDTO()
        {
            // Both lists start empty rather than null, so consumers can iterate or count them
            // without null checks.
            BuildTimes = new List<long>();
            TimeOnQueue = new List<long>();
        }

        [DataMember(Order = 1)]
        public int Total { get; set; }

        [DataMember(Order = 2)]
        public int Completed { get; set; }

        /// <summary>
        /// Orders 3 and 5 are unused and Success has Order 10, so the serializer writes Success
        /// last even though it is declared last only by chance.
        /// </summary>
        [DataMember(Order = 4)]
        public int Failure { get; set; }

        [DataMember(Order = 6)]
        public int FailStreak { get; set; }

        [DataMember(Order = 7)]
        public IList<long> BuildTimes { get; set; }

        [DataMember(Order = 8)]
        public IList<long> TimeOnQueue { get; set; }

        [DataMember(Order = 9)]
        public bool HasBuildsToStop { get; set; }

        [DataMember(Order = 10)]
        public int Success { get; set; }
    }
}

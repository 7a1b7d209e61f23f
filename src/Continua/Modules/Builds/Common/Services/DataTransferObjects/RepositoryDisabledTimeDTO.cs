/*
 * Holds one disabled-time entry, a FromTime to ToTime window plus the DisabledDays it applies to;
 * RepositoryDTO carries a list of these in DisabledTimes.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class RepositoryDisabledTimeDTO
    {
        public RepositoryDisabledTimeDTO() { }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public DateTime FromTime { get; set; }

        [DataMember(Order = 3)]
        public DateTime ToTime { get; set; }

        [DataMember(Order = 4)]
        public virtual RepositoryDisabledDays DisabledDays { get; set; }
    }
}

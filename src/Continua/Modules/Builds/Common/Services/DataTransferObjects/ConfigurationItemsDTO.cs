/*
 * Defines three data-point types: one build's duration, queue time, finish time, result and
 * version; counts of succeeded and failed builds at a moment; and one build's unit test counts.
 * Each is a plain container, and only BuildHistoryItemDTO's constructors set values.
 */
using System;
using Continua.DTO;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Unlike the other two types here, this one does not derive from DataTransferObject. Its
    /// BuildSuccess member is an int, not a bool.
    /// </summary>
    [DataContract]
    public class BuildDurationItemDTO
    {
        public BuildDurationItemDTO()
        {
        }

        [DataMember(Order = 1)]
        public long Duration
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public long TimeOnQueue
        {
            get;
            set;
        }
        
        [DataMember(Order = 3)]
        public DateTime Finished
        {
            get;
            set;
        }
        
        [DataMember(Order = 4)]
        public int BuildSuccess
        {
            get;
            set;
        }
        
        [DataMember(Order = 5)]
        public string Version
        {
            get;
            set;
        }
    }
    
    [DataContract]
    public class BuildHistoryItemDTO: DataTransferObject
    {
        /// <summary>
        /// Entry takes DateTime.Now at construction, which is local time with Kind Local. An item
        /// created without arguments is therefore stamped with the moment and time zone of the
        /// machine that built it.
        /// </summary>
        public BuildHistoryItemDTO()
        {
            Succeeded = 0;
            Failed = 0;
            Entry = DateTime.Now;
        }

        /// <summary>
        /// Stores the counts and the timestamp exactly as given, with no range checks.
        /// </summary>
        public BuildHistoryItemDTO(long successCount, long failCount, DateTime entry)
        {
            Succeeded = successCount;
            Failed = failCount;
            Entry = entry;
        }
        
        [DataMember(Order = 1)]
        public long Succeeded
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public long Failed
        {
            get;
            set;
        }
        
        [DataMember(Order = 3)]
        public DateTime Entry
        {
            get;
            set;
        }
    }

    [DataContract]
    public class BuildUnitTestItemDTO : DataTransferObject
    {
        public BuildUnitTestItemDTO()
        {
        }
                        
        [DataMember(Order = 1)]
        public int BuildId
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public DateTime Finished
        {
            get;
            set;
        }

        [DataMember(Order = 3)]
        public string Version
        {
            get;
            set;
        }

        /// <summary>
        /// Nothing ties CaseCount to Passed, Failed, Error or Shelved. Each count is set on its
        /// own, so consumers should not assume they add up.
        /// </summary>
        [DataMember(Order = 4)]
        public int CaseCount
        {
            get;
            set;
        }
        
        [DataMember(Order = 5)]
        public int Passed
        {
            get;
            set;
        }
        
        [DataMember(Order = 6)]
        public int Failed
        {
            get;
            set;
        }
        
        [DataMember(Order = 7)]
        public int Error
        {
            get;
            set;
        }
        
        [DataMember(Order = 8)]
        public int FixedTests
        {
            get;
            set;
        }
        
        [DataMember(Order = 9)]
        public int NewFailures
        {
            get;
            set;
        }
        
        [DataMember(Order = 10)]
        public int Shelved
        {
            get;
            set;
        }
    }
}

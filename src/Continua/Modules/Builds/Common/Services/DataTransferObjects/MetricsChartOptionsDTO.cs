/*
 * Carries the choices for a metrics chart: whether to include failed builds, which period to
 * cover, and the caller's time zone offset.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class MetricsChartOptionsDTO
    {
        public MetricsChartOptionsDTO()
        {
            
        }

        [DataMember(Order = 1)]
        public bool IncludeFailedBuilds
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public ConfigMetricsPeriod Period
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to TimeSpan.Zero when not set.
        /// </summary>
        [DataMember(Order = 3)]
        public TimeSpan CurrentTimeZoneOffset
        {
            get;
            set;
        }
    }
}

using Continua.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class MetricTotalsDTO : DataTransferObject
    {
        /// <summary>
        /// Totals starts empty so callers can append totals straight away.
        /// </summary>
        public MetricTotalsDTO()
        {
            Totals = new List<MetricTotalDTO>();
        }

        [DataMember(Order = 1)]
        public IList<MetricTotalDTO> Totals { get; set; }

        /// <summary>
        /// If true, the metric totals will be registered with the server.
        /// </summary>
        [DataMember(Order = 2)]
        public bool Register { get; set; }
    }
}

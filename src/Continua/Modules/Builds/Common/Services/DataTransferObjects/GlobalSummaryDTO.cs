/*
 * Bundles a configuration summary with two build collections, one a plain list and one pageable.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class GlobalSummaryDTO : DataTransferObject
    {
        public GlobalSummaryDTO()
        {
            // Every member starts non-null: an empty summary, an empty list and
            // PageableEnumeration.Empty. A fresh instance therefore serializes without null
            // members.
            Configuration = new ConfigurationSummaryDTO();
            SummaryBuilds = new List<BuildDTO>();
            HistoryBuilds = PageableEnumeration<BuildDTO>.Empty;
        }

        [DataMember(Order = 1)]
        public ConfigurationSummaryDTO Configuration { get; set; }

        [DataMember(Order = 2)]
        public IList<BuildDTO> SummaryBuilds { get; set; }

        [DataMember(Order = 3)]
        public PageableEnumeration<BuildDTO> HistoryBuilds { get; set; }
    }
}

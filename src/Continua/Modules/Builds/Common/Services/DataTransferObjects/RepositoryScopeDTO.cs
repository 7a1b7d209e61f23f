/*
 * Names a repository scope and the configurations it relates to, exposing the ScopeType both as an
 * enum and as text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name="RepositoryScope")]
    public class RepositoryScopeDTO : NamedEntityDTO
    {
        public RepositoryScopeDTO()
        {
            Configurations = new List<NamedEntityDTO>();
        }
        [DataMember(Order = 3)]
        public ScopeType Scope { get; set; }

        [DataMember(Order = 4)]
        public string ScopeText
        {
            get
            {
                return Enum.GetName(typeof(ScopeType), Scope);
            }
            set
            {
                ScopeType st;
                // A string that fails to parse, including null, leaves Scope unchanged; because
                // ScopeText is ordered after Scope, parseable text read during deserialization
                // overrides it.
                if (Enum.TryParse(value, out st))
                    Scope = st;
            }
        }

        [DataMember(Order = 5)]
        public List<NamedEntityDTO> Configurations { get; set; }

        [DataMember(Order = 6)]
        public bool IsRelatedToProject { get; set; }
    }
}

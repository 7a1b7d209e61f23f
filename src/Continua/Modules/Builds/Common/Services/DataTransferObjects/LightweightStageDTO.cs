/*
 * Compact serializable view of a build stage; the constructor fills the identity, definition,
 * name, order and state members, and every other member keeps its default until a caller sets it
 * directly.
 */
using Continua.DTO;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class LightweightStageDTO : DataTransferObject
    {
        /// <summary>
        /// Leaves every member at its default: Guid.Empty for Id and DId, null for the strings and
        /// PD, zero for the numbers and false for the flags.
        /// </summary>
        public LightweightStageDTO() { }

        /// <summary>
        /// Maps the arguments onto the short members, definitionId to DId, name to N, order to O
        /// and state to S; W, P, St, F, PD, A, RC and E are not set here.
        /// </summary>
        public LightweightStageDTO(Guid id, Guid definitionId, string name, int order, BuildState state)
        {
            Id = id;
            DId = definitionId;
            N = name;
            O = order;
            S = state;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public Guid DId { get; set; }

        [DataMember(Order = 3)]
        public string N { get; set; }

        [DataMember(Order = 4)]
        public int O { get; set; }

        [DataMember(Order = 5)]
        public BuildState S { get; set; }

        [DataMember(Order = 6)]
        public bool W { get; set; }

        [DataMember(Order = 9)]
        public bool P { get; set; }

        [DataMember(Order = 10)]
        public string St { get; set; }

        [DataMember(Order = 11)]
        public string F { get; set; }

        [DataMember(Order = 11)]
        public double? PD { get; set; }

        [DataMember(Order = 12)]
        public string A { get; set; }

        [DataMember(Order = 13)]
        public int RC { get; set; }

        [DataMember(Order = 14)]
        public double E { get; set; }
    }
}

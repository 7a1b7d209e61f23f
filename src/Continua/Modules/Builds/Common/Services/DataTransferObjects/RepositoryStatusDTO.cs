/*
 * Carries only the changing state of a source repository, such as the error and busy flags, status
 * text and last check time. It uses the same contract name SourceRepository as RepositoryDTO, so
 * it can report status without the full settings.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "SourceRepository")]
    public class RepositoryStatusDTO : DataTransferObject
    {
        public RepositoryStatusDTO() { }

        public RepositoryStatusDTO(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// An Id left at its default is omitted when serialized, as in RepositoryDTO.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public bool IsErrored { get; set; }

        [DataMember(Order = 3)]
        public bool Enabled { get; set; }

        [DataMember(Order = 4)]
        public bool IsInitialized { get; set; }

        [DataMember(Order = 5)]
        public bool IsBusy { get; set; }

        [DataMember(Order = 6)]
        public string Status { get; set; }

        [DataMember(Order = 7)]
        public bool IsInDowntimePeriod { get; set; }

        [DataMember(Order = 8)]
        public DateTime? LastChecked { get; set; }

        [DataMember(Order = 9)]
        public string CurrentOperation { get; set; }
    }
}

/*
 * Requests a RepositoryCloneActions choice for the repository with the given Id, and whether its
 * triggers are cloned along with it.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class RepositoryCloneActionDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public RepositoryCloneActions Action { get; set; }

        [DataMember(Order = 3)]
        public bool CloneTriggers { get; set; }
    }
}

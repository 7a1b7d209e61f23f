/*
 * Links a username and repository type to a user reference and a repository reference; its
 * properties have no DataMember attributes.
 */
using System;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class RepositoryUserMapDTO : DataTransferObject
    {
        public RepositoryUserMapDTO()
        {
        }

        public Guid Id { get; set; }

        public string Username { get; set; }

        public string RepositoryType { get; set; }

        public EntityDTO User { get; set; }

        public EntityDTO Repository { get; set; }
    }
}

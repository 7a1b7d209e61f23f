/*
 * Describes a branch linkage to create by pairing a triggering branch path with another
 * repository's id and branch path; all three start at their defaults.
 */
using System;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class NewRepositoryBranchLinkageDTO
    {
        public NewRepositoryBranchLinkageDTO()
        {

        }

        public string TriggeringRepositoryBranchPath { get; set; }

        public Guid OtherRepositoryId { get; set; }

        public string OtherRepositoryBranchPath { get; set; }
    }
}

/*
 * Carries a repository, its default branch and its known branch names as a data contract, with
 * member order fixed at 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Utils;


namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class RepositoryBranchesDTO
    {
        /// <summary>
        /// Starts KnownBranches as an empty list, so a default-constructed instance has a usable
        /// collection.
        /// </summary>
        public RepositoryBranchesDTO()
        {
            KnownBranches = new List<string>();
        }

        /// <summary>
        /// Stores the given list reference as it is, so a null knownBranches leaves the property
        /// null.
        /// </summary>
        public RepositoryBranchesDTO(EntityDTO repository, string defaultBranch, IList<string> knownBranches)
        {
            Repository = repository;
            DefaultBranch = defaultBranch;
            KnownBranches = knownBranches;
        }

        [DataMember(Order=1)] public EntityDTO Repository { get; set; }
        [DataMember(Order=2)] public string DefaultBranch { get; set; }
        [DataMember(Order=3)] public IList<String> KnownBranches { get; set; }
    }
}

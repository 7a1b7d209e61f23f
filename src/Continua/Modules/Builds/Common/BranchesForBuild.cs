/*
 * Serializable record of one repository branch for a build, holding its name, whether it
 * triggered, and when it last changed, in a fixed data-contract member order.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    [DataContract]
    public class BranchesForBuild : Object
    {
        public BranchesForBuild()
        { }

        public BranchesForBuild(string repoName, string branch, bool triggered, DateTime lastChanged)
        {
            RepositoryName = repoName;
            Branch = branch;
            Triggered = triggered;
            // LastChanged is stored exactly as passed, with no time-zone conversion here.
            LastChanged = lastChanged;
        }

        [DataMember(Order = 1)]
        public String RepositoryName { get; set; }

        [DataMember(Order = 2)]
        public String Branch { get; set; }

        [DataMember(Order = 3)]
        public Boolean Triggered { get; set; }

        [DataMember(Order = 4)]
        public DateTime LastChanged { get; set; }
    }
}

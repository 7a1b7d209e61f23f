using Continua.DTO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Existing members keep their Order numbers so serialized data written earlier still maps to
    /// the same fields; new members take the next free number after 10.
    /// </summary>
    [DataContract(Name = "Issue")]
    public class IssueDTO : DataTransferObject
    {
        /// <summary>
        /// URL of related issue
        /// </summary>
        [DataMember(Order = 1)]
        [Description("URL of related issue")]
        public string IssueURL { get; set; }

        /// <summary>
        /// Name or identifier of related issue
        /// </summary>
        [DataMember(Order = 2)]
        [Description("Name or identifier of related issue")]
        public string Name { get; set; }

        /// <summary>
        /// Parameters associated with related issue
        /// </summary>
        [DataMember(Order = 3)]
        [Description("Parameters associated with related issue")]
        public string Params { get; set; }

        /// <summary>
        /// Repository user name, used for constructing web links back to a specific commit
        /// </summary>
        [DataMember(Order = 4)]
        public string RepositoryUserName { get; set; }

        /// <summary>
        /// Repository name, used for constructing web links back to a specific commit
        /// </summary>
        [DataMember(Order = 5)]
        public string RepositoryName { get; set; }

        /// <summary>
        /// Change Id, used for constructing web links back to a specific commit
        /// </summary>
        [DataMember(Order = 6)]
        public string RepositoryChangeId { get; set; }

        /// <summary>
        /// The ID of the changeset the associated issue is attached to.
        /// </summary>
        [DataMember(Order = 7)]
        public Guid ChangesetId { get; set; }

        /// <summary>
        /// A <see cref="Dictionary{TKey, TValue}"/> containing placeholders and their values which could be used in link generating.
        /// </summary>
        [DataMember(Order = 8)]
        public Dictionary<string, string> PlaceholdersAndValues { get; set; }

        /// <summary>
        /// UserId of user responsible for the original change
        /// </summary>
        [DataMember(Order = 9)]
        public Guid? UserId { get; set; }

        /// <summary>
        /// The full username of the user responsible for the original change
        /// </summary>
        [DataMember(Order = 10)]
        public string FullName { get; set; }
    }
}

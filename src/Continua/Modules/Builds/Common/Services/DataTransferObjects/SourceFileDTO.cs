/*
 * Describes one file touched by a repository changeset, linked to it through ChangesetId, with its
 * paths, revision, action and committer; the Description attributes document most members.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class SourceFileDTO : DataTransferObject
    {
        /// <summary>
        /// The constructor sets nothing, so string members start null and Action starts at its
        /// enum's zero value.
        /// </summary>
        public SourceFileDTO()
        {
        }

        [DataMember(Order = 1)]
        [Description("A unique identifier for this file")]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public Guid ChangesetId { get; set; }

        [DataMember(Order = 3)]
        [Description("A file name")]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        [Description("The path to the repository cache working folder")]
        public string RepositoryPath { get; set; }

        [DataMember(Order = 5)]
        [Description("The path to the file relative to the current repository branch or root")]
        public string RelativePath { get; set; }

        [DataMember(Order = 6)]
        [Description("The file modification date")]
        public DateTime Date { get; set; }

        [DataMember(Order = 7)]
        [Description("The revision of the file in the current repository changeset")]
        public string Version { get; set; }

        /// <summary>
        /// Action and ActionName are separate data members; nothing here derives ActionName from
        /// Action, so whoever fills the object must keep them consistent.
        /// </summary>
        [DataMember(Order = 8)]
        [Description("The action on this file in the current repository changeset")]
        public RepositoryAction Action { get; set; }

        [DataMember(Order = 9)]
        [Description("The name of action on this file in the current repository changeset")]
        public string ActionName { get; set; }

        [DataMember(Order = 10)]
        [Description("The username of user who committed this file change")]
        public string UserName { get; set; }

        /// <summary>
        /// Stored on its own rather than computed from RelativePath and Name, so updating either of
        /// those does not change it.
        /// </summary>
        [DataMember(Order = 11)]
        [Description("The full path of the file relative to the current repository branch or root")]
        public string RelativePathAndFile { get; set; }
    }
}

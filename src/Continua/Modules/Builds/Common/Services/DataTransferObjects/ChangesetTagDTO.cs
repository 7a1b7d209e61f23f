/*
 * Describes one tag on a changeset: the changeset it belongs to, its name, the tagger's name and
 * email, a timestamp, a message and a separately supplied sanitised tagger name. Objects are
 * either created empty or filled through the six-argument constructor. ToString shows only the tag
 * name.
 */
using System;
using Continua.DTO;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ChangesetTagDTO : DataTransferObject
    {
        public ChangesetTagDTO()
        {
        }

        /// <summary>
        /// The created argument is stored in Modified. Id and SanitisedTaggerName are not set here,
        /// so Id stays Guid.Empty and the sanitised name stays null until a caller assigns them.
        /// </summary>
        public ChangesetTagDTO(Guid changesetId, string name, string taggerName, string taggerEmail, DateTime created, string message)
        {
            ChangesetId = changesetId;
            Name = name;
            TaggerName = taggerName;
            TaggerEmail = taggerEmail;
            Modified = created;
            Message = message;
        }
        
        [DataMember(Order = 1)]
        [Description("A unique identifier for this changeset tag")]
        public Guid Id
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public Guid ChangesetId
        {
            get;
            set;
        }
        
        [DataMember(Order = 3)]
        [Description("A name of this changeset tag")]
        public string Name
        {
            get;
            set;
        }
        
        [DataMember(Order = 4)]
        [Description("A username of user of committed this changeset tag")]
        public string TaggerName
        {
            get;
            set;
        }
        
        [DataMember(Order = 5)]
        [Description("A email of user of committed this changeset tag")]
        public string TaggerEmail
        {
            get;
            set;
        }
        
        
        [DataMember(Order = 6)]
        [Description("When this changeset tag was last modified")]
        public DateTime Modified
        {
            get;
            set;
        }
        
        [DataMember(Order = 7)]
        [Description("A commit message for this changeset tag")]
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Nothing in this class derives this from TaggerName, so whoever builds the object must
        /// fill it.
        /// </summary>
        [DataMember(Order = 8)]
        public string SanitisedTaggerName
        {
            get;
            set;
        }

        /// <summary>
        /// Returns Name as it is, which is null until set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}

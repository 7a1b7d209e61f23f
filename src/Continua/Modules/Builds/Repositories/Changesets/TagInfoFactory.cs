/*
 * TagInfo is a serializable description of a tag and the change made to it, and TagInfoFactory
 * exposes its three constructors as ITagInfo creation overloads. The full constructor records a
 * tag read from version control and always marks it as an Insert. The shorter constructors
 * describe a change by name and change type and fill the other fields with empty strings and a
 * minimum date.
 */
using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    [Serializable]
    public class TagInfo : ITagInfo
    {
        #region TagInfo Constructors

        /// <summary>
        /// Every property keeps its type default here: null strings, DateTime.MinValue and the
        /// enum's zero value.
        /// </summary>
        public TagInfo() { } //For serialization

        /// <summary>
        /// Name, TaggerName and TaggerEmail are truncated to 256 with an ellipsis when not null.
        /// Hash, Message and ReferenceHash are stored as given, even when null.
        /// </summary>
        public TagInfo(string name, string hash, string taggerName, string taggerEmail, DateTime modified, string message, string referenceHash)
        {
            Name = null == name ? null : name.Truncate(256, "…");
            Hash = hash;
            TaggerName = null == taggerName ? null : taggerName.Truncate(256, "…");
            TaggerEmail = null == taggerEmail ? null : taggerEmail.Truncate(256, "…");
            Modified = modified;
            Message = message;
            ReferenceHash = referenceHash;
            ChangeType = ChangesetTagChangeType.Insert;
            ReferenceBranchPath = string.Empty;
        }

        /// <summary>
        /// Chaining to the (name, changeType) constructor runs first and sets every default.
        /// Modified and Message are then overwritten, and a null message stays null.
        /// </summary>
        public TagInfo(string name, DateTime modified, string message, ChangesetTagChangeType changeType) : this(name, changeType)
        {
            Modified = modified;
            Message = message;
        }

        public TagInfo(string name, ChangesetTagChangeType changeType)
        {
            Name = null == name ? null : name.Truncate(256, "…");
            Hash = string.Empty;
            TaggerName = string.Empty;
            TaggerEmail = string.Empty;
            // MinSqlDateTimeUtc is the "no date" default, not DateTime.MinValue.
            Modified = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
            Message = string.Empty;
            ReferenceHash = string.Empty;
            ChangeType = changeType;
            ReferenceBranchPath = string.Empty;
        }
        #endregion TagInfo

        #region ITagInfo Members

        public String Name { get; set; }
        public String Hash { get; set; }
        public String TaggerName { get; set; }
        public String TaggerEmail { get; set; }
        public DateTime Modified { get; set; }
        public String Message { get; set; }
        public String ReferenceHash { get; set; }
        public ChangesetTagChangeType ChangeType { get; set; }
        public string ReferenceBranchPath { get; set; }
        #endregion ITagInfo Members

        public string ToDetailedString()
        {
            // Each string field shows "(null)" when null. Modified needs no check because DateTime
            // is a value type, and its ToString() follows the current culture.
            return $"Changeset tag info (Name:'{Name ?? "(null)"}', ChangeType:'{ChangeType}', Hash:'{Hash ?? "(null)"}', TaggerName:'{TaggerName ?? "(null)"}', TaggerEmail:'{TaggerEmail ?? "(null)"}', Modified:'{Modified.ToString()}', Message:'{Message ?? "(null)"}', ReferenceHash:'{ReferenceHash ?? "(null)"}', ReferenceBranchPath:'{ReferenceBranchPath ?? "(null)"}'";
        }
    }

    /// <summary>
    /// Each overload maps one-to-one onto a TagInfo constructor, so truncation and defaults come
    /// from TagInfo.
    /// </summary>
    class TagInfoFactory : ITagInfoFactory
    {
        #region ITagInfoFactory Members

        public ITagInfo CreateTagInfo(string name, string hash, string taggerName, string taggerEmail, DateTime modified, string message, string referenceHash)
        {
            return new TagInfo(name, hash, taggerName, taggerEmail, modified, message, referenceHash);
        }

        public ITagInfo CreateTagInfo(string name, DateTime modified, string message, ChangesetTagChangeType changeType)
        {
            return new TagInfo(name, modified, message, changeType);
        }

        public ITagInfo CreateTagInfo(string name, ChangesetTagChangeType changeType)
        {
            return new TagInfo(name, changeType);
        }
        #endregion ITagInfoFactory Members
    }
}

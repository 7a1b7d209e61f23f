/*
 * Mutable tag record with name, hash, tagger, time and message. It also holds a referenced hash
 * and branch path, and ChangeType gives the kind of tag change.
 */
using Continua.Modules.Builds.Enums;
using System;

namespace Continua.Modules.Builds.API.Common
{
    public interface ITagInfo
    {
        string Name { get; set; }
        string Hash { get; set; }
        string TaggerName { get; set; }
        string TaggerEmail { get; set; }
        DateTime Modified { get; set; }
        string Message { get; set; }
        string ReferenceHash { get; set; }

        ChangesetTagChangeType ChangeType { get; set; }
        string ReferenceBranchPath { get; set; }

        string ToDetailedString();
        
    }
}

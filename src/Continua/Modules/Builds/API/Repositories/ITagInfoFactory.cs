/*
 * Builds tag info in three forms: full details with hashes and tagger, name with time, message and
 * change type, or only name and change type.
 */
using System;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.Repositories
{
    public interface ITagInfoFactory
    {
        ITagInfo CreateTagInfo(string name, string hash, string taggerName, string taggerEmail, DateTime modified, string message, string referenceHash);

        ITagInfo CreateTagInfo(string name, DateTime modified, string message, ChangesetTagChangeType changeType);

        ITagInfo CreateTagInfo(string name, ChangesetTagChangeType changeType);
    }
}

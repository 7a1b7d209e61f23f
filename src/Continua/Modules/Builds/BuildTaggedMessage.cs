/*
 * Announces that one build in a configuration was tagged, carrying only the first tag and the
 * number of tags rather than the full tag list.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    public class BuildTaggedMessage : IMessage
    {
        public BuildTaggedMessage(Guid configId, int buildId, string firstTag, int tagCount)
        {
            ConfiguationId = configId;
            BuildId = buildId;
            FirstTag = firstTag;
            TagCount = tagCount;
        }

        public Guid ConfiguationId { get; private set; }
        public int BuildId { get; private set; }
        public string FirstTag { get; private set; }
        public int TagCount { get; set; }
    }
}

/*
 * Carries a build's id and configuration entity as a message saying that the build's quiet period
 * changed; the constructor leaves the Build summary unset, so it is assigned separately.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds {
    public class BuildQuietPeriodChangedMessage : IBuildSummaryChanged, IMessage {
        public BuildQuietPeriodChangedMessage(int buildId, EntityDTO config) {
            BuildId = buildId;
            Configuration = config;
        }

        public int BuildId { get; set; }
        public EntityDTO Configuration { get; set; }

        public BuildDTO Build { get; set; }
    }
}

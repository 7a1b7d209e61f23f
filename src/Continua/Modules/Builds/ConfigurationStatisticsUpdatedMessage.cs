/*
 * Carries a configuration's id together with its updated statistics DTO as an IMessage; both
 * values are set only through the constructor.
 */
using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    public class ConfigurationStatisticsUpdatedMessage : IMessage
    {
        public ConfigurationStatisticsUpdatedMessage(Guid configId, ConfigurationStatisticsDTO stats)
        {
            ConfigurationId = configId;
            Statistics = stats;
        }

        public Guid ConfigurationId { get; private set; }

        public ConfigurationStatisticsDTO Statistics { get; private set; }
    }
}

/*
 * Offers configurations as notification sources. GetSources lists every configuration from the
 * resolved manager and labels each with its project name. IdMatchesSource accepts an id only for
 * subscriptions of this provider's source type that target that exact id.
 */
using System.Collections.Generic; 

using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Notification;
using Continua.Shared;

namespace Continua.Modules.Builds.NotificationHandlers
{
    public class ConfigurationSourceProvider : INotificationSourceProvider
    {
        /// <summary>
        /// The source type value that IdMatchesSource requires on a subscription before comparing
        /// ids.
        /// </summary>
        private const int ConfigurationSourceType = 2001;

        public IList<EntityDTO> GetSources(ISession context)
        {
            var configurationManager = context.Resolve<IConfigurationManager>(true);

            var sourceProviders = new List<EntityDTO>();
            var sources = configurationManager.GetConfigurations(true);
            foreach (var source in sources)
            {
                var entity = Mapping<Configuration, EntityDTO>.Map(source);
                // Replaces the mapped name with "Project: Configuration", for example "Web:
                // Release" for configuration Release in project Web.
                entity.Name = $"{source.Project.Name}: {source.Name}";
                sourceProviders.Add(entity);
            }
            return sourceProviders;
        }

        public string Name => "Configuration";

        /// <summary>
        /// Both conditions must hold. A subscription of any other source type never matches, even
        /// when its id equals the triggering id.
        /// </summary>
        public bool IdMatchesSource(System.Guid triggeringId, System.Guid sourceId, int sourceType)
        {
            if (sourceType == ConfigurationSourceType && sourceId == triggeringId)
            {
                return true;
            }
            return false;
        }
    }
}

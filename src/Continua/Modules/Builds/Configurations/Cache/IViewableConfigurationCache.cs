/*
 * Declares a single source of the viewable configurations list.
 */
using Continua.Modules.Configurations;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Configurations.Cache
{
    public interface IViewableConfigurationCache
    {
        IList<ViewableConfig> GetViewableConfigurations();
    }
}

/*
 * Chooses the options getter for a trigger plug-in property. The two repository and configuration
 * getter types map to getters built from the Configuration or IConfigurationManager passed to the
 * constructor. Any other type is created through its parameterless constructor.
 */
using System;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.PlugInOptionGetters;

namespace Continua.Modules.Builds.Triggers
{
    class TriggerPluginPropertyValueOptionsGetterFactory : PlugInPropertyValueOptionsGetterFactory
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly Configuration _config;

        /// <summary>
        /// This constructor leaves both fields null, so the two special getters would receive null
        /// arguments.
        /// </summary>
        public TriggerPluginPropertyValueOptionsGetterFactory()
        {
        }

        public TriggerPluginPropertyValueOptionsGetterFactory(IConfigurationManager configurationManager, Configuration config)
        {
            _configurationManager = configurationManager;
            _config = config;
        }

        public override IPlugInPropertyValueOptionsGetter GetInstance(Type valueOptionsGetterType)
        {
            if (valueOptionsGetterType == typeof(API.Triggers.GetterTypes.RepositoryPropertyValueOptionsGetterType))
            {
                return new RepositoryPropertyValueOptionsGetter(_config);
            }
            if (valueOptionsGetterType == typeof(API.Triggers.GetterTypes.ConfigurationPropertyValueOptionsGetterType))
            {
                return new ConfigurationPropertyValueOptionsGetter(_configurationManager);
            }

            // Activator.CreateInstance throws for a type without a public parameterless
            // constructor, and the as-cast returns null if the instance is not an
            // IPlugInPropertyValueOptionsGetter.
            return Activator.CreateInstance(valueOptionsGetterType) as IPlugInPropertyValueOptionsGetter;
        }
    }
}

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.API.EventHandlers.PlugIns;
using Continua.Modules.Builds.PlugInOptionGetters;
using Continua.Stepping.Variables;
using System;

namespace Continua.Modules.Builds.EventHandlers
{
    /// <summary>
    /// A factory class to create the correct build event handler plugin getters
    /// </summary>
    internal class BuildEventHandlerPluginPropertyValueOptionsGetterFactory : PlugInPropertyValueOptionsGetterFactory
    {
        private readonly Configuration _config;
        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// The default constructor
        /// </summary>
        public BuildEventHandlerPluginPropertyValueOptionsGetterFactory()
        {
        }

        /// <summary>
        /// A constructor to be used by build event plug-ins
        /// </summary>
        /// <param name="configurationManager">The configuration manager</param>
        /// <param name="config">The configuration to be used when getting plug property getter options</param>
        public BuildEventHandlerPluginPropertyValueOptionsGetterFactory(IConfigurationManager configurationManager,
            Configuration config)
        {
            _configurationManager = configurationManager;
            _config = config;
        }

        /// <summary>
        /// Gets an instance of the requested plug in property value options getter
        /// </summary>
        /// <param name="valueOptionsGetterType">The property value options getter type</param>
        /// <returns>An instance of the reuqested plug in property value options getter</returns>
        public override IPlugInPropertyValueOptionsGetter GetInstance(Type valueOptionsGetterType)
        {
            // Repository and stage getters read from the configuration given to the constructor;
            // with the parameterless constructor it is null and is passed to them as null.
            if (valueOptionsGetterType == typeof(RepositoryPropertyValueOptionsGetterType))
            {
                return new RepositoryPropertyValueOptionsGetter(_config);
            }
            if (valueOptionsGetterType == typeof(StagePropertyValueOptionsGetterType))
            {
                return new StagePropertyValueOptionsGetter(_config);
            }
            // This compares with the getter class itself rather than a marker type like the
            // neighbouring checks, so that exact type must be requested.
            if (valueOptionsGetterType == typeof(ConfigurationPropertyValueOptionsGetter))
            {
                return new ConfigurationPropertyValueOptionsGetter(_configurationManager);
            }
            if (valueOptionsGetterType == typeof(BuildEventsPropertyValueOptionsGetterType))
            {
                return new BuildEventsPropertyValueOptionsGetter();
            }
            if (valueOptionsGetterType == typeof(VariableNameValueOptionsGetter))
            {
                // The variable getters read _config.VariableNamespace, so requesting them after
                // the parameterless constructor throws NullReferenceException.
                return new VariableNameValueOptionsGetter(_config.VariableNamespace);
            }
            if (valueOptionsGetterType == typeof(VariableNameTypeValueOptionsGetter))
            {
                return new VariableNameTypeValueOptionsGetter(_config.VariableNamespace);
            }
            // Any other type is created through its parameterless constructor; a type that does
            // not implement IPlugInPropertyValueOptionsGetter yields null rather than an
            // exception.
            return Activator.CreateInstance(valueOptionsGetterType) as IPlugInPropertyValueOptionsGetter;
        }
    }
}

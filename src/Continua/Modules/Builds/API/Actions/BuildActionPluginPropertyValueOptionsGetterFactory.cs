/*
 * Builds the value-options getter that a build action plug-in property asks for. It matches the
 * requested getter type and passes each getter the dependency it needs: variable namespace or
 * property collector manager. Any other type goes to the base factory.
 */
using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Properties;
using Continua.Shared.Variables;
using Continua.Stepping.Variables;

namespace Continua.Modules.Builds.API.Actions
{
    internal class BuildActionPluginPropertyValueOptionsGetterFactory : PlugInPropertyValueOptionsGetterFactory
    {
        private readonly VariableNamespace _variableNamespace;
        private readonly IPropertyCollectorManager _propertyCollectorManager;

        /// <summary>
        /// Both dependencies are stored without checks. The two variable-name getters share the
        /// same namespace instance, and the two collector getters share the same manager.
        /// </summary>
        public BuildActionPluginPropertyValueOptionsGetterFactory(IPropertyCollectorManager propertyCollectorManager, VariableNamespace variableNamespace)
        {
            _propertyCollectorManager = propertyCollectorManager;
            _variableNamespace = variableNamespace;
        }

        /// <summary>
        /// Types are compared for exact equality, so a subclass of one of these getters does not
        /// match here and falls through to the base factory.
        /// </summary>
        public override IPlugInPropertyValueOptionsGetter GetInstance(Type valueOptionsGetterType)
        {
            if (valueOptionsGetterType == typeof(EnumPlugInPropertyValueOptionsGetter))
                return new EnumPlugInPropertyValueOptionsGetter();
            if (valueOptionsGetterType == typeof(VariableNameValueOptionsGetter))
                return new VariableNameValueOptionsGetter(_variableNamespace);
            if (valueOptionsGetterType == typeof(VariableNameTypeValueOptionsGetter))
                return new VariableNameTypeValueOptionsGetter(_variableNamespace);
            if (valueOptionsGetterType == typeof(CollectorPropertyValueOptionsGetter))
                return new CollectorPropertyValueOptionsGetter(_propertyCollectorManager);
            if (valueOptionsGetterType == typeof(VersionedCollectorPropertyValueOptionsGetter))
                return new VersionedCollectorPropertyValueOptionsGetter(_propertyCollectorManager);
            // Any type not matched above, null included, is handed to the base factory unchanged.
            return base.GetInstance(valueOptionsGetterType);
        }
    }

}

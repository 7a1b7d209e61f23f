/*
 * Returns the options getter for a requested getter type, passing in the manager each type needs.
 * The enum, repository-collector and Plink getters are built directly, and any other type is
 * created with its parameterless constructor.
 */
namespace Continua.Modules.Builds.Repositories
{
    using System;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Properties;

    internal class RepositoryCollectorPropertyValueOptionsGetterFactory : PlugInPropertyValueOptionsGetterFactory
    {
        private readonly IServerPropertyManager _serverPropertyManager;
        private readonly IPropertyCollectorManager _propertyCollectorManager;

        /// <summary>
        /// Leaves both managers null; a repository-collector getter built from here returns an
        /// empty list.
        /// </summary>
        public RepositoryCollectorPropertyValueOptionsGetterFactory()
        {
        }

        public RepositoryCollectorPropertyValueOptionsGetterFactory( IServerPropertyManager serverPropertyManager, IPropertyCollectorManager propertyCollectorManager )
        {
            _serverPropertyManager = serverPropertyManager;
            _propertyCollectorManager = propertyCollectorManager;
        }

        public override IPlugInPropertyValueOptionsGetter GetInstance( Type valueOptionsGetterType )
        {
            if ( valueOptionsGetterType == typeof( EnumPlugInPropertyValueOptionsGetter ) )
            {
                return new EnumPlugInPropertyValueOptionsGetter();
            }

            if ( valueOptionsGetterType == typeof( RepositoryCollectorPropertyValueOptionsGetterType ) )
            {
                return new RepositoryCollectorPropertyValueOptionsGetter( _propertyCollectorManager );
            }

            // For an unrecognised type, the result is null if the created object does not
            // implement IPlugInPropertyValueOptionsGetter.
            return valueOptionsGetterType == typeof ( PlinkCollectorPropertyValueOptionsGetterType )
                ? new PlinkCollectorPropertyValueOptionsGetter( _serverPropertyManager )
				: Activator.CreateInstance( valueOptionsGetterType ) as IPlugInPropertyValueOptionsGetter;
        }
    }
}

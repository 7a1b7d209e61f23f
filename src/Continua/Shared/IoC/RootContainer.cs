using Autofac;

namespace Continua.Shared.IoC
{
    /// <summary>
    ///     Defines the container from which all other lifetime scopes will be descended.
    /// </summary>
    public static class RootContainer
    {
        /// <summary>
        ///     The root container
        /// </summary>
        static readonly IContainer _container;

        /// <summary>
        ///     Initializes the <see cref="RootContainer" /> class.
        /// </summary>
        static RootContainer()
        {
            // A static constructor runs once per AppDomain, before the first access, so every
            // caller shares this one empty container.
            _container = new ContainerBuilder().Build();

            // The root container has itself registered as a resolvable type
            var builder = new ContainerBuilder();
            // ExternallyOwned stops this registration from disposing the container when a scope
            // ends.
            builder.RegisterInstance(_container).As<ILifetimeScope>().ExternallyOwned().InstancePerLifetimeScope();
        }


        /// <summary>
        ///     Gets the application container.
        /// </summary>
        public static IContainer ApplicationContainer => _container;
    }
}

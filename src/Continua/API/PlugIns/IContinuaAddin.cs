using Autofac;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// The basic Continua Addin interface.
    /// </summary>
    public interface IContinuaAddin
    {
        /// <summary>
        /// Registers the add-in's types in the Autofac container.
        /// </summary>
        void RegisterTypes( IContinuaAddinContext context, ContainerBuilder builder );
    }
}

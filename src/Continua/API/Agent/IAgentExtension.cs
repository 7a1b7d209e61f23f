using System;
using Continua.API.PlugIns;

namespace Continua.API.Agent
{
    /// <summary>
    /// Contract each agent extension implements; Register receives a load context for adding its
    /// action types.
    /// </summary>
    public interface IAgentExtension
    {
        void Register(IAgentExtensionLoadContext context);
    }

    public interface IAgentExtensionLoadContext
    {
        ISimpleLogger Log { get; }

        void RegisterActionType(Type actionType);

        void RegisterActionType<TAction>();
    }
}

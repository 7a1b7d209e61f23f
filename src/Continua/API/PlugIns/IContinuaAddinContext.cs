/*
 * Declares how an add-in registers a type against a plug-in type.
 */
using System;

namespace Continua.API.PlugIns
{
    public interface IContinuaAddinContext
    { 
        void RegisterPluginType<TPluginType>(Type pluginType);
    }
}

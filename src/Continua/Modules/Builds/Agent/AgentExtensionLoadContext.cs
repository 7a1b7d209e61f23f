/*
 * Collects plug-in types that agent extensions register, keyed by assembly-qualified name, each
 * mapped to the plug-in base type it was accepted as. Both public registration methods go through
 * one private check that accepts only types assignable to the stepping Action base. GetTypes
 * returns the live dictionary rather than a copy.
 */
using System;
using System.Collections.Generic;
using Continua.API.Agent;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Cont = Continua.Stepping.Common;

namespace Continua.Modules.Builds.Agent
{
    internal class AgentExtensionLoadContext : IAgentExtensionLoadContext, IAgentExtensionLoadContextPrivate
    {
        private readonly ISimpleLogger _log;

        private readonly Dictionary<string, Type> _types;


        public AgentExtensionLoadContext(ISimpleLogger log)
        {
            _log = log;
            _types = new Dictionary<string, Type>();
        }

        public ISimpleLogger Log => _log;

        public void RegisterActionType(Type actionType)
        {
            RegisterPlugInType<Cont.Action>(actionType);
        }

        public void RegisterActionType<TAction>()
        {
            RegisterPlugInType<Cont.Action>(typeof(TAction));
        }

        public Dictionary<string, Type> GetTypes()
        {
            return _types;
        }

        private void RegisterPlugInType<TPlugin>(Type plugInType)
        {
            if (plugInType.IsAssignableTo<TPlugin>())
            {
                var assemblyQualifiedName = plugInType.AssemblyQualifiedName;
                // Types that fail the assignability check are dropped silently. A repeated
                // registration of the same type is ignored, so the first entry stays.
                if (!_types.ContainsKey(assemblyQualifiedName))
                    _types.Add(assemblyQualifiedName, typeof(TPlugin));
            }
        }
    }
}

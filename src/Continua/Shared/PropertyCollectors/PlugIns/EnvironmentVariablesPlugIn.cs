/*
 * Collects each user or machine environment variable as a text property under the fixed namespace
 * Env, on both agents and server. Names and values come from two separate calls to
 * GetUserOrMachineEnvironmentVariables, so each call sees the variables as they are at that
 * moment. Each run target gets its own fixed collector GUID.
 */
using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Utils;

namespace Continua.Shared.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("System", @"Environment Variables")]
    public class EnvironmentVariablesPlugIn : NonEditablePropertyCollectorPlugin
    {
        public EnvironmentVariablesPlugIn()
        {}

        /// <summary>
        /// Returned by Namespace and public, so the Env prefix is available without an instance.
        /// </summary>
        public const string NamespaceName = @"Env";
        
        public override IEnumerable<string> GetPropertyNames()
        {
            var retVal = new List<string>();
            // Only the keys are kept; the values are fetched again in GetPropertyValues.
            foreach (var env in EnvironmentVariableUtilities.GetUserOrMachineEnvironmentVariables())
            {
                retVal.Add(env.Key);
            }
            return retVal;
        }

        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var retVal = new List<PropertyInfo>();
            foreach (var env in EnvironmentVariableUtilities.GetUserOrMachineEnvironmentVariables())
            {
                retVal.Add(new PropertyInfo(@namespace, env.Key, env.Value, ElementType.Text, true));
            }
            return retVal;
        }

        public override string Description
        {
            get { return @"Environment Variables Property Collector"; }
        }

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new EnvironmentVariablesPluginDescriptor(@namespace, this);
        }

        public override string Namespace
        {
            get { return NamespaceName; }
        }

        public override bool RunOnAgent
        {
            get { return true; }
        }

        public override bool RunOnServer
        {
            get { return true; }
        }

        public override Guid UniqueCollectorId(bool forAgent)
        {
            // The agent and the server each get a different fixed GUID, chosen by forAgent.
            return forAgent ? new Guid("{E0D7DC5F-EAF0-4106-A981-C4FC6ED7F256}") : new Guid("{9C28A5E1-0CC6-4A68-ABBE-49046A5127EB}");
        }
    }

    public class EnvironmentVariablesPluginDescriptor : PropertyCollectorDescriptor<EnvironmentVariablesPlugIn>
    {
        public EnvironmentVariablesPluginDescriptor(string @namespace, EnvironmentVariablesPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new EnvironmentVariablesPluginDescriptor(n, p))
        {
        }
    }
}

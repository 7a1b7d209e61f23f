using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Variables;

namespace Continua.Variables
{
    /// <summary>
    /// The stored variable namespaces. The server's namespaces form one tree: the root
    /// "Environment" namespace, the "Application" namespace below it, the projects' below that and
    /// the configurations' below those. The first that asks for the application namespace of an
    /// empty database makes the two.
    /// </summary>
    internal class VariableNamespaceManager : IVariableNamespaceManager
    {
        private const string ApplicationNamespaceName = "Application";
        private const string EnvironmentNamespaceName = "Environment";

        private readonly ISession _session;

        public VariableNamespaceManager(ISession session)
        {
            _session = session;
        }

        public VariableNamespace GetApplicationNamespace()
        {
            var applicationNamespace = _session.Database.Query<VariableNamespace>(false)
                .Where(ns => ns.Name == ApplicationNamespaceName && ns.Parent != null && ns.Parent.Parent == null)
                .OrderBy(ns => ns.Id).FirstOrDefault();
            if (applicationNamespace != null)
                return applicationNamespace;

            var environmentNamespace = new VariableNamespace(EnvironmentNamespaceName);
            applicationNamespace = new VariableNamespace(ApplicationNamespaceName, environmentNamespace);
            _session.Database.Insert(environmentNamespace);
            _session.Database.Insert(applicationNamespace);
            _session.Database.SaveChanges();
            return applicationNamespace;
        }

        public IList<Variable> GetVariablesWithMatchingNames(IEnumerable<Variable> variables)
        {
            var names = variables.Select(v => v.Name.ToLower()).Distinct().ToList();
            if (names.Count == 0)
                return new List<Variable>();
            return _session.Database.Query<Variable>(false).Where(v => names.Contains(v.Name.ToLower())).ToList();
        }

        /// <summary>
        /// With a namespace given, only a variable of the same name in that namespace overrides;
        /// otherwise one in any namespace below the variable's own.
        /// </summary>
        public bool IsVariableOverridden(Variable variable, NamedEntityDTO overriddenByNamespace, IList<Variable> variablesWithMatchingNames)
        {
            var namespaceId = variable.Namespace?.Id;
            foreach (var candidate in variablesWithMatchingNames)
            {
                if (candidate.Id == variable.Id || !string.Equals(candidate.Name, variable.Name, StringComparison.OrdinalIgnoreCase) || candidate.Namespace == null)
                    continue;

                if (overriddenByNamespace != null)
                {
                    if (candidate.Namespace.Id == overriddenByNamespace.Id)
                        return true;
                    continue;
                }

                for (var parent = candidate.Namespace.Parent; parent != null && namespaceId != null; parent = parent.Parent)
                {
                    if (parent.Id == namespaceId)
                        return true;
                }
            }
            return false;
        }
    }
}

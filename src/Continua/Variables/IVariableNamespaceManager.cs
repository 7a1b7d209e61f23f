using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Variables;

namespace Continua.Variables
{
    /// <summary>
    /// Gives access to the stored variable namespaces (application, project, configuration).
    /// </summary>
    public interface IVariableNamespaceManager
    {
        /// <summary>
        /// The root namespace of server-wide variables, parent of every project's namespace.
        /// </summary>
        VariableNamespace GetApplicationNamespace();

        /// <summary>
        /// Every stored variable whose name matches one of the given variables.
        /// </summary>
        IList<Variable> GetVariablesWithMatchingNames(IEnumerable<Variable> variables);

        /// <summary>
        /// Whether a variable of the same name in a namespace below the variable's own (or in the
        /// given namespace) overrides it.
        /// </summary>
        bool IsVariableOverridden(Variable variable, NamedEntityDTO overriddenByNamespace, IList<Variable> variablesWithMatchingNames);
    }
}

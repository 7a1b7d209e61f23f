/*
 * Presents a variable namespace as a tree of descriptors whose members are either child
 * namespaces, returned as new NamespaceDescriptor nodes, or variables, returned as
 * VariableDescriptor leaves. NewFromNamespace builds a root where VariableNamespace and
 * RootNamespace are the same object and LimitedToNamespace is null. A child made by TryGetMember
 * keeps the root and records the name it was reached by. In that limited mode, lookups resolve
 * against the root using that name and yield only variables. ForServerEvaluation is passed from
 * each node to its children and filters which variables are listed.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables.Descriptors
{
    public class NamespaceDescriptor : ObjectDescriptor, INamespaceDescriptor
    {
        public override IDescriptor Parent { get; set; }

        public VariableNamespace VariableNamespace { get; set; }
        public VariableNamespace RootNamespace { get; private set; }
        public string LimitedToNamespace { get; private set; }
        public bool ForServerEvaluation { get; private set; }

        public static INamespaceDescriptor NewFromNamespace(
            VariableNamespace variableNamespace,
            bool forServerEvaluation = true)
        {
            return new NamespaceDescriptor
            {
                VariableNamespace = variableNamespace,
                RootNamespace = variableNamespace,
                LimitedToNamespace = null,
                ForServerEvaluation = forServerEvaluation
            };
        }

        /// <summary>
        /// A namespace cannot be built from a string, so this always fails and gives null.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // In limited mode the lookup goes through RootNamespace with the limiting name, not
            // through VariableNamespace. So a child reached as "a" can return variables but never
            // another NamespaceDescriptor.
            if (LimitedToNamespace != null)
            {
                if (!RootNamespace.TryResolve(LimitedToNamespace, name, out Variable variable))
                {
                    return false;
                } 
                descriptor = new VariableDescriptor
                {
                    Variable = variable
                };
            }
            else
            {
                // Namespaces are checked before variables, so a name that matches both resolves to
                // the child namespace.
                VariableNamespace newNamespace = VariableNamespace.ResolveNamespace(name);
                if (newNamespace != null)
                {
                    // The child keeps the root and is limited to this name. ForServerEvaluation is
                    // copied from this descriptor.
                    descriptor = new NamespaceDescriptor
                    {
                        VariableNamespace = newNamespace,
                        RootNamespace = RootNamespace,
                        LimitedToNamespace = name,
                        ForServerEvaluation = ForServerEvaluation
                    };
                    return true;
                }

                if (!VariableNamespace.TryResolve(name, out Variable variable))
                {
                    return false;
                }

                descriptor = new VariableDescriptor
                {
                    Variable = variable
                };
            }
            return true;
        }

        public override bool HasMembers()
        {
            // The check is true if there is any child namespace or any variable that passes the
            // ForServerEvaluation filter.
            return VariableNamespace.GetAllVariableNamespaces(true).Any() ||
                VariableNamespace.GetAllVariables(false, ForServerEvaluation, false).Any();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            List<string> names = new List<string>();

            if (LimitedToNamespace != null)
            {
                // Only variables whose own namespace Name equals the limiting name are listed.
                names.AddRange(from var in
                               VariableNamespace.GetAllVariables(false, ForServerEvaluation, false)
                               where var.Namespace.Name == LimitedToNamespace
                               select var.Name);
            }
            else
            {
                // Namespace names come first and variable names follow, and duplicate names are
                // not removed.
                names.AddRange(from ns in VariableNamespace.GetAllVariableNamespaces(true) select ns.Name);

                names.AddRange(from var in
                               VariableNamespace.GetAllVariables(false, ForServerEvaluation, false)
                               select var.Name);
            }

            return names;
        }

        /// <summary>
        /// A namespace has no value of its own.
        /// </summary>
        public override object GetValue()
        {
            return null;
        }
    }
}

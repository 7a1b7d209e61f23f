/*
 * A named scope of variables linked to an optional parent, forming a chain up to a root. Lookups
 * by name search this scope first and then walk up the parents, so nearer definitions shadow those
 * further up. Variable names match case-insensitively with the invariant culture, and namespace
 * names match with ordinal ignore-case. Most lookup helpers also reset the found variable's
 * Namespace to the scope that holds it, keeping back-references current. SetValue writes into the
 * current scope and copies an inherited definition as a local override, so the parent's value is
 * left unchanged.
 */
using Continua.Common.Expressions;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// Business object representation of a namespace. Used to scope Variable names.
    /// </summary>
    public class VariableNamespace
    {
        public VariableNamespace()
            : this(null, null)
        {
            
        }

        /// <summary>
        /// A supplied list is used as it is, not copied; null gets a new empty list.
        /// </summary>
        public VariableNamespace(string name, VariableNamespace parent, List<Variable> variables = null)
        {
            Name = name;
            Parent = parent;
            Variables = variables ?? new List<Variable>();
        }

        public virtual Guid Id { get; set; }

        [Required]
        [StringLength(128)]
        public virtual string Name { get; set; }

        public virtual VariableNamespace Parent { get; set; }

        public virtual IList<Variable> Variables { get; protected set; }

        public virtual bool IsRoot
        {
            get { return Parent == null; }
        }

        /// <summary>
        /// Unlike the other overload this does no duplicate or value check; it only sets the
        /// back-reference and appends.
        /// </summary>
        public virtual Variable Add(Variable variable)
        {
            variable.Namespace = this;
            Variables.Add(variable);

            return variable;
        }

        public virtual Variable Add(string name, string desc, string value, ElementType type, bool maskValue = false, bool availableAsEnv = false, bool constant = false, bool expandExpressions = false)
        {
            var variable = new Variable(name, this, desc, value, type, availableAsEnv, constant, maskValue, expandExpressions);
            // The duplicate check is case-insensitive, so "Foo" is rejected when "foo" already
            // exists here; parent scopes are not checked.
            if (Exists(variable.Name))
            {
                throw new ValidationException("Variable name already exists.");
            }

            // Validation runs before the list changes, so a throw leaves this namespace untouched.
            CustomValidateOrThrow(variable);
            Variables.Add(variable);

            return variable;
        }

        public virtual Variable Update(Variable newVariable)
        {
            // The variable with the same Id is excluded, so keeping a variable's own name is not
            // counted as a clash.
            if (MatchingNameExists(newVariable.Id, newVariable.Name))
            {
                throw new ValidationException("Variable name already exists.");
            }

            var variable = GetVariableById(newVariable.Id);
            variable.Name = newVariable.Name;
            variable.Namespace = this;
            variable.Description = newVariable.Description;
            // Type is applied before the value so the Value setter encrypts or defaults under the
            // new type.
            variable.ElementType = newVariable.ElementType;

            // A null value keeps the stored one; an empty string is applied and replaced by the
            // type default.
            if (newVariable.Value != null)
            {
                variable.Value = newVariable.Value;
            }

            variable.MaskValue = newVariable.MaskValue;
            variable.ExpandExpressions = newVariable.ExpandExpressions;

            // Runs the numeric check first, then the variable's own validation.
            CustomValidateOrThrow(variable);
            variable.ValidateOrThrow();

            return variable;
        }

        /// <summary>
        /// An unknown id gives null, which the overload below ignores.
        /// </summary>
        public virtual void Remove(Guid id)
        {
            var variable = GetVariableById(id);
            Remove(variable);
        }

        public virtual void Remove(Variable variable)
        {
            if (variable == null)
            {
                return;
            }
            // Removal matches through Variable.Equals, which compares "namespace.name" keys
            // case-insensitively.
            Variables.Remove(variable);
        }

        public virtual void SetValue(string name, string value, bool maskValue = false)
        {
            Variable variable = null;
            var found = TryResolve(name, out variable);
            // A name defined nowhere in the chain throws instead of creating a new variable.
            if (variable == null)
            {
                throw new VariableNotFoundException(name, "Variable value can not be set as it has not been defined.");
            }

            if (!found)
            {
                return;
            }

            // Contains also uses the key; resolution set the variable's Namespace to its holder,
            // so a variable defined in this scope is updated in place.
            if (Variables.Contains(variable))
            {
                variable.Value = value;
                if (maskValue)
                {
                    variable.MaskValue = true;
                }
            }
            else
            {
                // An inherited variable becomes a new local one with the same settings and the new
                // value, which shadows the parent's from now on.
                var newVariable = new Variable(variable.Name, this, variable.Description, value, variable.ElementType, variable.AvailableAsEnvironmentVariable, variable.Constant,
                                               variable.MaskValue, variable.ExpandExpressions);
                // The maskValue argument can only turn masking on, never off.
                if (maskValue)
                {
                    newVariable.MaskValue = true;
                }
                Variables.Add(newVariable);    
            }
        }

        /// <summary>
        /// Searches this scope, then each parent in turn; the first match wins and null is returned
        /// at the root.
        /// </summary>
        public virtual bool TryResolve(string name, out Variable variable)
        {
            variable = GetVariableByName(name);
            if (variable != null)
            {
                return true;
            }

            if (IsRoot)
            {
                return false;
            }

            return Parent.TryResolve(name, out variable);
        }

        public virtual bool TryResolve(string namespaceName, string variableName, out Variable variable)
        {
            variable = null;
            // Scopes with other names are skipped; once the named scope is found, only its own
            // variables are searched, not its parents'.
            if (Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
            {
                variable = GetVariableByName(variableName);
                return variable != null;
            }

            if (IsRoot)
            {
                return false;
            }

            return Parent.TryResolve(namespaceName, variableName, out variable);
        }

        /// <summary>
        /// Returns the nearest scope in the chain, starting with this one, whose name matches, or
        /// null.
        /// </summary>
        public virtual VariableNamespace ResolveNamespace(string namespaceName)
        {
            if (Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }

            if (Parent != null)
            {
                return Parent.ResolveNamespace(namespaceName);
            }

            return null;
        }

        public virtual Variable Resolve(string name)
        {
            Variable variable;
            if (TryResolve(name, out variable))
            {
                return variable;
            }

            throw new VariableNotFoundException(name, string.Format("Could not resolve variable '{0}' as it does not exist.", name));
        }

        public virtual Variable Resolve(string namespaceName, string variableName)
        {
            if (Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
            {
                var variable = GetVariableByName(variableName);
                if (variable == null)
                {
                    var msg = string.Format("Could not resolve variable '{0}' as it does not exist in namespace '{1}'.", variableName, namespaceName);
                    throw new VariableNotFoundException(variableName, msg);
                }

                return variable;
            }

            // A missing namespace throws InvalidOperationException, while a missing variable in an
            // existing namespace throws VariableNotFoundException, so callers can tell the two
            // apart.
            if (IsRoot)
            {
                var msg = string.Format("Could not resolve variable '{0}' in namespace '{1}' as the namespace does not exist.", variableName, namespaceName);
                throw new InvalidOperationException(msg);
            }

            return Parent.Resolve(namespaceName, variableName);
        }
        
        /// <summary>
        /// Finds the definition shadowed by a name: it walks up to the first scope defining the
        /// name, then resolves from that scope's parent. With root and child both defining X and a
        /// grandchild that does not, the grandchild returns the root's X; the root always returns
        /// false.
        /// </summary>
        public virtual bool TryFindOverridden(Variable variable, out Variable overriddenVariable)
        {
            overriddenVariable = null;
            if (IsRoot)
            {
                return false;
            }
            if (!Exists(variable.Name))
            {
                return Parent.TryFindOverridden(variable, out overriddenVariable);
            }
            return Parent.TryResolve(variable.Name, out overriddenVariable);
        }

        /// <summary>
        /// Besides finding the variable, this resets its Namespace to this scope.
        /// </summary>
        private Variable GetVariableById(Guid id)
        {
            var variable = Variables.FirstOrDefault(v => v.Id == id);
            if (variable != null)
            {
                variable.Namespace = this;
            }
            return variable;
        }

        private Variable GetVariableByName(string name)
        {
            // Returns the first case-insensitive match and re-points its Namespace here.
            var variable = Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.InvariantCultureIgnoreCase));
            if (variable != null)
            {
                variable.Namespace = this;
            }
            return variable;
        }

        public virtual bool Exists(string name)
        {
            return Variables.Any(v => string.Equals(v.Name, name, StringComparison.InvariantCultureIgnoreCase));
        }

        public virtual bool MatchingNameExists(Guid id, string name)
        {
            return Variables.Any(v => v.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase) && v.Id != id);
        }

        /// <summary>
        /// Implements custom, specified logic to validate some rules.
        /// </summary>
        public virtual void CustomValidateOrThrow(Variable variable)
        {
            // Null or empty values are skipped, since the Value setter replaces them with a
            // default.
            if (string.IsNullOrEmpty(variable.Value))
            {
                return;
            }

            double doubleResult;
            // double.TryParse uses the current culture, so the accepted decimal and group
            // separators depend on it.
            if (variable.ElementType == ElementType.Numeric && !double.TryParse(variable.Value, out doubleResult))
            {
                throw new ValidationException("Value must be a number when Type is Numeric.");
            }
        }

        /// <summary>
        /// Get all variables of this namespace and all parent namespaces (excluding the root namespace if 'excludeRootNamespace' is true).
        /// The returned list will NOT contain a variable defined in this namespace with the same name as a parent namespace's variable.
        /// </summary>
        public virtual IEnumerable<Variable> GetAllVariables(bool excludeRootNamespace = false)
        {
            var variables = new List<Variable>();
            
            // When excluding the root, the walk stops after the scope whose parent is the root:
            // from B in Root, A, B it visits B and A. Called on the root itself, the root is still
            // included.
            for (VariableNamespace ns = this; ns != null; ns = excludeRootNamespace && ns.Parent != null && ns.Parent.IsRoot ? null : ns.Parent)
            {
                foreach (var variable in ns.Variables)
                {
                    // Nearer scopes are visited first, so a child's variable hides a parent's
                    // variable with the same name.
                    if (variables.Any(x => x.Name.Equals(variable.Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        continue;
                    }
                    
                    // The returned objects are the same instances as those in the scopes, with
                    // their back-references reset.
                    variable.Namespace = ns;
                    variables.Add(variable);
                }
            }
            
            return variables;
        }

        public virtual IEnumerable<VariableNamespace> GetAllVariableNamespaces()
        {
            var nsList = new List<VariableNamespace>();
            // The list runs from this scope up to the root, in that order.
            for (var ns = this; ns != null; ns = ns.Parent)
            {
                nsList.Add(ns);
            }
            return nsList;
        }

        public virtual VariableNamespace Copy()
        {
            // The copy shares the same Parent object and gets an empty Id.
            var copy = new VariableNamespace(Name, Parent);
            foreach (var variable in Variables)
            {
                // Each copied variable has an empty Id and a CloneId pointing at its source.
                var newvariable = variable.Copy();
                if (variable != null)
                {
                    variable.Namespace = this;
                }

                copy.Variables.Add(newvariable);
            }

            return copy;
        }

        public virtual void EnsureVariablesHaveNamespace()
        {
            // Walks the whole chain and sets each variable's Namespace to the scope that holds it.
            for (var ns = this; ns != null; ns = ns.Parent)
            {
                foreach (var variable in ns.Variables)
                {
                    variable.Namespace = ns;
                }
            }
        }
    }
}

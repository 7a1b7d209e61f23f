using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Core.EntityValidation;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using ValidationException = Continua.Shared.Exceptions.ValidationException;

namespace Continua.Shared.Variables
{
    /// <summary>
    /// A scope of variables; lookups fall back through Parent until the root, whose Parent is null.
    /// </summary>
    public class VariableNamespace
    {
        #region ctor

        public VariableNamespace() : this(null, null)
        {
        }

        public VariableNamespace(string name, VariableNamespace parent = null, List<Variable> variables = null)
        {
            Name = name;
            Parent = parent;
            Variables = variables ?? new List<Variable>();
        }

        #endregion

        public virtual Guid Id { get; set; }

        [Required]
        [StringLength(128)]
        public virtual string Name { get; set; }

        public virtual VariableNamespace Parent { get; set; }

        public virtual IList<Variable> Variables { get; protected set; }

        public virtual bool IsRoot => Parent == null;

        #region add/update/remove

        /// <summary>
        /// Adds without name checks or validation, unlike the overload below.
        /// </summary>
        public virtual Variable Add(Variable variable)
        {
            variable.Namespace = this;

            Variables.Add(variable);

            return variable;
        }

        /// <summary>
        /// Duplicate names (case-insensitive) throw unless overwriteExisting, which replaces the old
        /// entry; validation runs before the list is changed, so a failure leaves the list
        /// unchanged.
        /// </summary>
        public virtual Variable Add(string name, string desc, string value, ElementType type, bool maskValue = false,
            bool availableAsEnv = false, bool constant = false, bool expandExpressions = false, bool overwriteExisting = false)
        {
            var newVariable = new Variable(name, this, desc, value, type, availableAsEnv, constant,  maskValue, expandExpressions);
            var existingVariable = GetVariableByName(newVariable.Name);
            if(existingVariable != null && !overwriteExisting)
            {
                throw new ValidationException("Variable name already exists.");
            }

            CustomValidateOrThrow(newVariable);
            newVariable.ValidateOrThrow();

            Remove(existingVariable);
            Variables.Add(newVariable);

            return newVariable;
        }

        /// <summary>
        /// Update a variable in this namespace
        /// </summary>
        /// <param name="newVariable">The variable value to update.</param>
        /// <param name="oldVariableName">out parameter containing the old/previous variable name before the update.</param>
        /// <returns>The updated variable</returns>
        public virtual Variable Update(Variable newVariable, out string oldVariableName)
        {
            // Rejects renaming onto another variable's name in this namespace; the variable with
            // the given Id is expected to be present.
            if (MatchingNameExists(newVariable.Id, newVariable.Name))
                throw new ValidationException("Variable name already exists.");

            var variable = GetVariableById(newVariable.Id);
            oldVariableName = variable.Name;
            variable.Name = newVariable.Name;
            variable.Namespace = this;
            variable.Description = newVariable.Description;
            // ElementType and MaskValue are updated before Value so the new value is encrypted
            // per the new type and mask flag.
            variable.ElementType = newVariable.ElementType;
            variable.MaskValue = newVariable.MaskValue;
            if (newVariable.Value != null)
                variable.Value = newVariable.Value;
            variable.ExpandExpressions = newVariable.ExpandExpressions;

            CustomValidateOrThrow(variable);
            variable.ValidateOrThrow();

            return variable;
        }

        public virtual void Remove(Guid id)
        {
            var variable = GetVariableById(id);
            Remove(variable);
        }

        public virtual void Remove(string name)
        {
            var variable = GetVariableByName(name);
            Remove(variable);
        }

        public virtual void Remove(Variable variable)
        {
            if (variable != null)
                Variables.Remove(variable);
        }

        /// <summary>
        /// A variable inherited from a parent is shadowed by a copy in this namespace instead of
        /// changing the parent's value.
        /// </summary>
        public virtual void SetValue(string name, string value, bool maskValue = false)
        {
            if(!TryResolve(name, out var existingVar) || existingVar == null)
                throw new VariableNotFoundException(name, "Variable value can not be set as it has not been defined.");

            if (Variables.Contains(existingVar))
            {
                if (maskValue)
                    existingVar.MaskValue = true;
                existingVar.Value = value;
            }
            else
            {
                var newVariable = new Variable(existingVar.Name, this, existingVar.Description, value,
                    existingVar.ElementType, existingVar.AvailableAsEnvironmentVariable, existingVar.Constant, existingVar.MaskValue || maskValue, existingVar.ExpandExpressions);
                Variables.Add(newVariable);
            }
        }

        #endregion

        #region resolve

        /// <summary>
        /// Searches this namespace first, then each parent, so the nearest definition wins.
        /// </summary>
        public virtual bool TryResolve(string name, out Variable variable)
        {
            variable = GetVariableByName(name);
            if (variable != null)
                return true;

            if (IsRoot)
                return false;

            return Parent.TryResolve(name, out variable);
        }

        public virtual bool TryResolve(string namespaceName, string variableName, out Variable variable)
        {
            variable = null;
            if (Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
            {
                variable = GetVariableByName(variableName);
                return variable != null;
            }

            if (IsRoot)
                return false;

            return Parent.TryResolve(namespaceName, variableName, out variable);
        }

        public virtual VariableNamespace ResolveNamespace(string namespaceName)
        {
            if (Name != null && Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
                return this;

            return Parent?.ResolveNamespace(namespaceName);
        }

        public virtual Variable Resolve(string name)
        {
            if (TryResolve(name, out var variable))
                return variable;

            throw new VariableNotFoundException(name, $"Could not resolve variable '{name}' as it does not exist.");
        }

        public virtual Variable Resolve(string namespaceName, string variableName)
        {
            if (Name.Equals(namespaceName, StringComparison.OrdinalIgnoreCase))
            {
                var variable = GetVariableByName(variableName);
                if (variable == null)
                {
                    var msg = $"Could not resolve variable '{variableName}' as it does not exist in namespace '{namespaceName}'.";
                    throw new VariableNotFoundException(variableName, msg);
                }

                return variable;
            }

            // Reaching the root without a matching namespace name throws InvalidOperationException
            // rather than VariableNotFoundException.
            if (IsRoot)
            {
                var msg =
                    $"Could not resolve variable '{variableName}' in namespace '{namespaceName}' as the namespace does not exist.";
                throw new InvalidOperationException(msg);
            }

            return Parent.Resolve(namespaceName, variableName);
        }

        /// <summary>
        /// Returns true if a variable with the same name is found in a higher namespace.
        /// </summary>
        public virtual bool TryFindOverridden(Variable variable, out Variable overriddenVariable)
        {
            // Finds the namespace that actually defines the variable, then resolves the name from
            // its parent upward.
            overriddenVariable = null;
            if (IsRoot)
                return false;

            if (!Exists(variable.Name))
                return Parent.TryFindOverridden(variable, out overriddenVariable);

            return Parent.TryResolve(variable.Name, out overriddenVariable);
        }

        #endregion

        #region support

        private Variable GetVariableById(Guid id)
        {
            var variable = Variables.FirstOrDefault(v => v.Id == id);
            if (variable != null)
                variable.Namespace = this;

            return variable;
        }

        /// <summary>
        /// Lookups also reattach the found variable to this namespace, repairing links lost by
        /// copying or mapping.
        /// </summary>
        private Variable GetVariableByName(string name)
        {
            var variable = Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            if (variable != null)
                variable.Namespace = this;

            return variable;
        }

        public virtual bool Exists(string name)
        {
            return Variables.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public virtual bool MatchingNameExists(Guid id, string name)
        {
            return Variables.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && v.Id != id);
        }

        public virtual void CustomValidateOrThrow(Variable variable)
        {
            // These names are blocked because they serve as namespace names in expressions.
            if (variable.Name.In("Configuration", "Project", "Application", "Environment"))
                throw new ValidationException($"The name '{variable.Name}' is reserved for use as a namespace.");

            if (string.IsNullOrEmpty(variable.Value))
                return;
         
            // Empty values skip the numeric check; "3.5" passes, "abc" fails, parsing with the
            // current culture.
            if (variable.ElementType == ElementType.Numeric
                && !double.TryParse(variable.Value, out _))
                throw new ValidationException("Value must be a number when Type is Numeric.");
        }

        /// <summary>
        /// Returns the variables with the given ids found in this namespace and, if recursing, its parent namespaces.
        /// </summary>
        public virtual IList<Variable> GetVariablesInList(IList<Guid> variableIds, bool recurse = false, bool excludeRootNamespace = false)
        {
            var variables = new List<Variable>();
            
            // traverse upstream to family of namespaces and their variables
            for (var v = this; v != null && variables.Count < variableIds.Count; v = recurse && !(excludeRootNamespace && v.Parent.IsRoot) ? v.Parent : null) //breaks out of loop for root if specified
            {
                foreach (var variable in v.Variables.Where(variable => variableIds.Contains(variable.Id)))
                {
                    variable.Namespace = v;
                    variables.Add(variable);
                }
            }

            return variables;
        }

        /// <summary>
        /// Returns both the child and all parent variables, where child is this namespace.
        /// Variables are overridden by the child namespaces and mixed in to a single list
        /// of variables representing the scoped set of variables defined at 'this'.
        /// </summary>
        public virtual IList<Variable> GetAllVariables(bool excludeRootNamespace = false, bool forServerEvaluation = false, bool getDefiningNamespace = false)
        {
            var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

            // traverse upstream to family of namespaces and their variables
            // NOTE: ordering within variable collections is important for blocking multi-
            // valued expressions from being resolved as variables via their namespaces
            for (var v = this; v != null; v = excludeRootNamespace && v.Parent.IsRoot ? null : v.Parent) //breaks out of loop for root if specified
            {
                foreach (var variable in v.Variables)
                {
                    //if server evaluation, we drop expression variables as expressions should only be evaluated on the server side.
                    if (variable.ElementType == ElementType.Expression && (forServerEvaluation || getDefiningNamespace))
                        continue;
                    
                    Variable existing;
                    if (!variables.TryGetValue(variable.Name, out existing) || existing == null)
                    {
                        variable.Namespace = v;
                        variables.Add(variable.Name, variable);
                    }
                    else //mark as updated once to indicate which variables have been updated during the build.
                    {
                        //If the existing variable is in the Build namespace, then that means it is
                        //updated during the build: ie. $Build.Version.CURRENT$ updated during the
                        //build and now we return an Env variable namespace or other namespace that
                        //has the previous value.
                        if (existing.Namespace?.Name == "Build")
                        {
                            if (getDefiningNamespace)
                                existing.Namespace = v;

                            // A Build variable differing from an outer value, or already
                            // persisted, is marked as changed during the build.
                            if (existing.Value != variable.Value || existing.Persisted)
                                existing.UpdatedDuringBuild = true;
                        }
                    }
                }
            }

            return variables.Values.ToList();
        }

        /// <summary>
        /// Gets all known secure variable values in the variable namespace.
        /// </summary>
        public virtual HashSet<string> GetAllSecureVariableValues(int maxLength = Int32.MaxValue)
        {
            var values = new HashSet<string>();
            for (var v = this; v != null; v = v.Parent)
            {
                foreach (var variable in v.Variables)
                {
                    if (variable.ElementType == ElementType.Expression)
                        continue;

                    // Duplicate check uses the full value while the truncated value is stored.
                    if (variable.ElementType == ElementType.Password || variable.MaskValue)
                    {
                        if(!string.IsNullOrWhiteSpace(variable.Value) && !values.Contains(variable.Value))
                            values.Add(variable.Value.Truncate(maxLength, "…"));
                    }
                }
            }

            return values;
        }


        public virtual IList<VariableNamespace> GetAllVariableNamespaces(bool excludeExpressionVariables = true)
        {
            var namespaces = new List<VariableNamespace>();
            // traverse upstream to family of namespaces
            for (var space = this; space != null; space = space.Parent)
            {
                namespaces.Add(space);
            }

            return namespaces;
        }

        #endregion

        /// <summary>
        /// Copies share the parent and receive cloned variables with empty Ids.
        /// </summary>
        public virtual VariableNamespace Copy()
        {
            var copy = new VariableNamespace(Name, Parent);
            foreach (var v in Variables)
            {
                var c = v.Copy();
                if (v != null) v.Namespace = this;
                copy.Add(c);
            }

            return copy;
        }

        public virtual void EnsureVariablesHaveNamespace()
        {
            // Iterates over the namespaces and attaches each variable to its namespace.
            for (var @space = this; @space != null; @space = @space.Parent)
            {
                foreach (var variable in @space.Variables)
                {
                    variable.Namespace = @space;
                }
            }
        }

        public virtual void Clear()
        {
            Variables.Clear();
        }
    }
}

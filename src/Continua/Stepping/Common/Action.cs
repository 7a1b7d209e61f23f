/*
 * Base class for every step in a stepping tree. Actions are linked into sibling chains through
 * Next and Previous, and children are reached through IParent.FirstChild. Each action keeps its
 * execution records grouped by the parent execution it ran under: OnExecuting opens an Execution
 * numbered within the group chosen by SetParentExecutionId, and OnExecuted closes it. The class
 * also expands ${Property} placeholders in the display name by reflection, offers hooks for
 * protected and private property values, and passes environment variables and ancestor type names
 * down from a parent. State that is not serialized is rebuilt after deserialization.
 */
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Stepping.Common
{
    [DataContract]
    [KnownType(typeof(SurrogateAction))]
    public abstract class Action : IPlugIn
    {
        /// <summary>
        /// Matches ${Name} or ${Name|fallback}: group 1 is the property name (word characters only)
        /// and group 2 is the optional fallback text up to the closing brace.
        /// </summary>
        private static readonly Regex expandExpr = new Regex(@"\$\{(\w+)(?:\|([^\}]+))?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private Action _next;
        private Guid _parentExecutionId;
        /// <summary>
        /// Execution records keyed by parent execution id; History reads only the list for the
        /// current _parentExecutionId, while TotalExecutions counts every list.
        /// </summary>
        private Dictionary<Guid, List<Execution>> _executionHistory;

        /// <summary>
        /// Defaults: enabled, warnings not ignored, and an empty history grouped under Guid.Empty
        /// until SetParentExecutionId is called.
        /// </summary>
        protected Action()
        {
            this._executionHistory = new Dictionary<Guid, List<Execution>>();
            this._parentExecutionId = Guid.Empty;
            this.Enabled = true;
            this.IgnoreWarnings = false;
            ParentEnvironmentVariables = new Dictionary<string, string>();
            ParentTypeStack = new Stack<string>();
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public string Name { get; set; }

        protected string ActionName => null;

        protected bool? SkipValidation { get => null; }

        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 3)]
        public string NameEx { get; set; }

        [DataMember(Order = 4)]
        public bool Enabled { get; set; }

        [DataMember(Order = 5)]
        public string[] Comments { get; set; }

        [DataMember(Order = 6)]
        public virtual bool IgnoreWarnings { get; set; }

        /// <summary>
        /// Filled by SetEnvironmentVariablesFromParent; GetEnvironmentVariablesFromParent hands out
        /// a copy rather than this dictionary.
        /// </summary>
        protected IDictionary<string, string> ParentEnvironmentVariables;

        public virtual Stack<string> ParentTypeStack { get; private set; }

        /// <summary>
        /// Sums over all parent groups: three runs under one parent and two under another give 5.
        /// </summary>
        public int TotalExecutions
        {
            get
            {
                var total = 0;
                foreach (var executed in this._executionHistory.Values)
                {
                    total += executed.Count;
                }
                return total;
            }
        }

        public List<Execution> History
        {
            get
            {
                // Creates the list for the current parent id on first read, so History never
                // returns null and AddExecution can append at once.
                if (!this._executionHistory.ContainsKey(this._parentExecutionId) ||
                    this._executionHistory[this._parentExecutionId] == null)
                {
                    this._executionHistory[this._parentExecutionId] = new List<Execution>();
                }
                return this._executionHistory[this._parentExecutionId];
            }
        }

        public Execution LatestExecution { get; private set; }

        public Guid ParentExecutionID => this._parentExecutionId;

        /// <summary>
        /// The setter also points the new successor's Previous back at this action. These are the
        /// backward links that IsFirst, First and Previous rely on, since Previous has no public
        /// setter.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 5)]
        public Action Next
        {
            get { return this._next; }
            set
            {
                this._next = value;
                if (this._next != null)
                {
                    this._next.Previous = this;
                }
            }
        }

        public Action Previous { get; private set; }

        public bool IsFirst => this.Previous == null;

        public bool IsLast => this.Next == null;

        /// <summary>
        /// Walks Previous links back to the action that has none.
        /// </summary>
        public Action First
        {
            get
            {
                var current = this;
                while (!current.IsFirst) current = current.Previous;
                return current;
            }
        }

        /// <summary>
        /// Walks Next links forward to the action that has none.
        /// </summary>
        public Action Last
        {
            get
            {
                var current = this;
                while (!current.IsLast) current = current.Next;
                return current;
            }
        }

        public void AddExecution(Execution execution)
        {
            this.History.Add(execution);
        }

        /// <summary>
        /// Iterations are 1-based and counted per parent execution: with two entries already under
        /// the current parent id, the next one is 3.
        /// </summary>
        private int GetNextIteraton() => this.History.Count + 1;

        /// <summary>
        /// The iteration number is taken before the new execution is appended, so the new entry
        /// does not count itself. The execution is also kept as LatestExecution.
        /// </summary>
        public virtual Execution OnExecuting(Guid runId, string iterationText = null)
        {
            var execution = new Execution(runId);
            execution.Begin(this.GetNextIteraton(), iterationText);
            this.LatestExecution = execution;
            this.AddExecution(execution);
            return execution;
        }

        /// <summary>
        /// Switches which group History, iteration numbering and AddExecution use; earlier groups
        /// are kept and still count in TotalExecutions.
        /// </summary>
        public void SetParentExecutionId(Guid value)
        {
            this._parentExecutionId = value;
        }

        /// <summary>
        /// The base version only closes the execution with its result and does not use
        /// sendLogMessage.
        /// </summary>
        public virtual void OnExecuted(Execution execution, SteppingActionResult result, Action<Message> sendLogMessage)
        {
            execution.End(result);
        }

        /// <summary>
        /// Builds the display name from Name by replacing placeholders with this action's property
        /// values, read by reflection.
        /// </summary>
        public string GetExpandedName()
        {
            var properties = this.GetType().GetProperties();

            var propDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every public property, inherited ones included, becomes text: an array becomes its
            // non-blank elements joined by ", ", and a null value becomes an empty string.
            foreach (var prop in properties)
            {
                object value = null;
                if (prop.PropertyType.IsArray)
                {
                    var array = (Array)prop.GetValue(this, null);
                    if (array != null)
                    {
                        var arr = new string[array.Length];
                        for (var i = 0; i < array.Length; i++)
                        {
                            arr[i] = array.GetValue(i).ToString();
                        }
                        value = string.Join(", ", arr.Where(s => !string.IsNullOrWhiteSpace(s)));
                    }
                }
                else
                {
                    value = prop.GetValue(this, null);
                }                
                propDictionary.Add(prop.Name, value == null ? string.Empty : value.ToString());
            }

            // A known property wins even when its value is empty. The fallback after | is used
            // only when no such property exists, and a placeholder with neither is left as
            // written. Example: "Copy ${Source|files}" gives "Copy bin" when Source is "bin", and
            // "Copy files" when the type has no Source property. A null Name makes Replace throw.
            var result = Action.expandExpr.Replace(this.Name, m =>
            {
                var parameter = m.Groups[1].Value;
                if (propDictionary.ContainsKey(parameter))
                    return propDictionary[parameter];
                if (m.Groups[2].Success)
                    return m.Groups[2].Value;
                return m.Value;
            });

            // With an Exists or Does Not Exist operator, the quoted value after the operator is
            // removed: "'Path' Exists 'x'" becomes "'Path' Exists". The placeholder must appear
            // after the first character of Name for this to run.
            if (this.Name.IndexOf("${Operator}", StringComparison.OrdinalIgnoreCase) > 0 && propDictionary.ContainsKey("Operator"))
            {
                if (propDictionary["Operator"]?.Equals("Exists", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    result = Regex.Replace(result, @"' Exists '[^']*'", "' Exists", RegexOptions.IgnoreCase);
                }
                else if(propDictionary["Operator"]?.Equals("Does Not Exist", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    result = Regex.Replace(result, @"' Does Not Exist '[^']*'", "' Does Not Exist", RegexOptions.IgnoreCase);
                }
            }
          
            return result;
        }

        /// <summary>
        /// Runs after deserialization. It recreates the history, parent id, inherited environment
        /// and type stack so a loaded action starts with the same empty state as a constructed one,
        /// then calls the virtual OnDeserialized hook.
        /// </summary>
        [OnDeserialized]
        private void Deserialized(StreamingContext streamingContext)
        {
            this._executionHistory = new Dictionary<Guid, List<Execution>>();
            this._parentExecutionId = Guid.Empty;
            ParentEnvironmentVariables = new Dictionary<string, string>();
            ParentTypeStack = new Stack<string>();
            this.OnDeserialized();
        }

        /// <summary>
        /// Uses the name from the PlugIn attribute when the type has one, otherwise the class name.
        /// </summary>
        public virtual string GetPlugInName()
        {
            var attribute = Attribute.GetCustomAttribute(GetType(), typeof(PlugInAttribute)) as PlugInAttribute;
            return attribute == null ? this.GetType().Name : attribute.Name;
        }

        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        /// <summary>
        /// Returns only a mask, never the stored text: empty for an empty stored value, ten
        /// asterisks otherwise. It returns false when the property is not an encrypted one.
        /// </summary>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            if (this.GetEncryptedPropertyValue(propertyName, out var decryptedValue))
            {
                value = string.IsNullOrEmpty(decryptedValue) ? string.Empty : "**********";
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// The base version reports no encrypted properties. Both GetProtectedPropertyValue and
        /// GetDecryptedPropertyValue build on overrides of this method.
        /// </summary>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// An empty stored value is returned as it is, without decrypting. If TryDecrypt fails, the
        /// stored text is returned unchanged and the method still reports true, so true only means
        /// the property is an encrypted one.
        /// </summary>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            if (this.GetEncryptedPropertyValue(propertyName, out var encryptedValue))
            {
                if (String.IsNullOrEmpty(encryptedValue))
                {
                    value = encryptedValue;
                    return true;
                }

                if (encryptedValue.TryDecrypt(out var decryptedValue, out var error))
                {
                    value = decryptedValue;
                    return true;
                }
                else
                {
                    value = encryptedValue;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// By default every action passes validation and needs no permissions; subclasses override
        /// these to add checks.
        /// </summary>
        public virtual bool Validate(IExpansionContext context)
        {
            return true;
        }
        
        public virtual string[] PermissionsRequired(IExpansionContext context)
        {
            return Array.Empty<string>();
        }

        public virtual string PermissionsRequiredMessage { get => null; }

        /// <summary>
        /// Walks the tree depth-first. It first visits the children of a parent whose FirstChild is
        /// set, then the next sibling, and each call continues the walk from there.
        /// ActionSerializer.Deserialize calls it on the root with true.
        /// </summary>
        public virtual void Loaded(bool deserialized)
        {
            if (this is IParent { FirstChild: { } } parent)
            {
                parent.FirstChild.Loaded(deserialized);
            }
            if (this.Next != null)
            {
                this.Next.Loaded(deserialized);
            }
        }

        /// <summary>
        /// Defines if the action has any children.
        /// </summary>
        public bool HasChildren { get; set; }

        /// <summary>
        /// Returns NameEx when it is already set. Otherwise it expands the name and caches the
        /// result in NameEx, so later calls skip the reflection. It falls back to Name when
        /// expansion throws or produces blank text.
        /// </summary>
        public string SafeExpandedName()
        {
            var nameEx = NameEx;

            if (string.IsNullOrWhiteSpace(nameEx))
            {
                try
                {
                    nameEx = GetExpandedName();
                    NameEx = nameEx;
                }
                catch
                {
                    //ignore errors as only for display
                }
            }

            if (string.IsNullOrWhiteSpace(nameEx))
            {
                nameEx = Name;
            }

            return nameEx;
        }

        public virtual void OnDeserialized()
        {
        }

        public virtual void UpdatePrivateProperties()
        {
        }

        /// <summary>
        /// Selects properties whose PlugInProperty attribute, inherited ones included, sets
        /// Protected or has the Password type.
        /// </summary>
        public virtual List<PropertyInfo> GetProtectedProperties()
        {
            var properties = this.GetType().GetProperties();
            var protectedProperties = properties
                .Where(p => p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true).Select(ca => (PlugInPropertyAttribute)ca)
                .Any(pip => !string.IsNullOrEmpty(pip.Protected) || pip.Type == PlugInPropertyType.Password));

            return protectedProperties.ToList();
        }

        public virtual void SetProtectedProperties()
        {
        }

        /// <summary>
        /// Runs the SetProtectedProperties hook first, then clears every property marked with
        /// PrivateField.
        /// </summary>
        public virtual void ResetPrivateProperties()
        {
            SetProtectedProperties();

            var properties = this.GetType().GetProperties();

            var privateProperties = properties.Where(p => p.GetCustomAttributes(typeof(PrivateFieldAttribute), true).Select(ca => (PrivateFieldAttribute)ca).Any()).ToList();

            foreach (var privateProp in privateProperties)
            {
                // Each property is cleared first. If its descriptor supports a reset, for example
                // through a DefaultValue attribute, it is then set back to that default.
                privateProp.SetValue(this, null, null);

                var propName = privateProp.Name;
                var propDescriptor = TypeDescriptor.GetProperties(this)[propName];
                if (propDescriptor.CanResetValue(this))
                {
                    propDescriptor.ResetValue(this);
                }
            }
        }

        public virtual void Initialise()
        {
            //to be implemented by derived implementations so that any properties that have proper defaults set do so via this method
        }

       /// <summary>
       /// Blocks until the task ends or the token is cancelled. A faulted task's AggregateException
       /// is flattened, so nested aggregates become one level of inner exceptions. Cancelling the
       /// wait itself raises OperationCanceledException, which passes through unchanged.
       /// </summary>
       protected static void WaitOrThrowAggregate(Task task, CancellationToken cancellationToken)
        {
            try
            {
                task.Wait(cancellationToken);
            }
            catch(AggregateException e)
            {
                throw e.Flatten();
            }
        }   

        /// <summary>
        /// Merges rather than replaces: a key from the parent overwrites a same-named entry, and
        /// all other entries stay.
        /// </summary>
        public virtual void SetEnvironmentVariablesFromParent(IDictionary<string, string> parentEnvironmentVariables)
        {
            foreach (var parentEnvironmentVariable in parentEnvironmentVariables)
            {
                ParentEnvironmentVariables[parentEnvironmentVariable.Key] = parentEnvironmentVariable.Value;
            }
        }

        /// <summary>
        /// With a parent, takes a Clone of the parent's stack and pushes the parent's type name, so
        /// the top is the direct parent's type and deeper items are further ancestors. With null,
        /// the current stack is kept.
        /// </summary>
        public void SetParentTypeStack(Action parentAction)
        {
            if (parentAction == null)
            {
                //no parent
                return;
            }

            ParentTypeStack = parentAction.ParentTypeStack.Clone();
            ParentTypeStack.Push(parentAction.GetType().Name);
        }

        /// <summary>
        /// Returns a new dictionary, so changes made by the caller do not reach this action's own
        /// values.
        /// </summary>
        public IDictionary<string, string> GetEnvironmentVariablesFromParent()
        {
            var environmentVariables = new Dictionary<string, string>();
            foreach (var parentEnvironmentVariable in ParentEnvironmentVariables)
            {
                environmentVariables[parentEnvironmentVariable.Key] = parentEnvironmentVariable.Value;
            }
            return environmentVariables;
        }

        /// <summary>
        /// Selects properties whose PlugInProperty attribute is Expandable or whose value options
        /// getter type is named VariableNameValueOptionsGetter.
        /// </summary>
        public virtual List<PropertyInfo> GetVariableReferenceProperties()
        {
            var properties = this.GetType().GetProperties();
            var protectedProperties = properties
                .Where(p => p.GetCustomAttributes(typeof(PlugInPropertyAttribute), true).Select(ca => (PlugInPropertyAttribute)ca)
                .Any(pip => pip.Expandable || pip.ValueOptionsGetterType?.Name == "VariableNameValueOptionsGetter"));

            return protectedProperties.ToList();
        }
    }
}

/*
 * Abstract, data-contract-serialized step that links to the following step through Next, with
 * Previous set automatically, so First and Last can walk the chain either way. OnExecuting records
 * each run as an Execution, numbers it from the history under the current parent execution id and
 * keeps it as LatestExecution. OnExecuted then closes that Execution with a result.
 * SetParentExecutionId chooses which parent's list later runs are filed under. GetExpandedName
 * fills tokens in Name from the instance's own property values, and reflection helpers find or
 * reset protected and private properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Reflection;
using Continua.API.PlugIns;

namespace Continua.Common.Stepping {
	/// <summary>
	/// SurrogateAction is registered as a known type so it can be serialized wherever an Action is
	/// declared, including in Next.
	/// </summary>
	[DataContract, KnownType(typeof(SurrogateAction))]
	public abstract class Action : IPlugIn {
		private Action _next;
		private Execution _latestExecution;
		private Guid _parentExecutionId;
		/// <summary>
		/// Execution lists keyed by parent execution id; not serialized, and rebuilt empty after
		/// deserialization.
		/// </summary>
		private Dictionary<Guid, List<Execution>> _executionHistory;
		/// <summary>
		/// Matches ${Key} or ${Key|fallback}; group 1 is the key and group 2 the optional fallback
		/// text.
		/// </summary>
		private static Regex expandExpr = new Regex( @"\${(\w+)(?:\|([^}]+))?}", RegexOptions.Compiled | RegexOptions.IgnoreCase );

        protected Action() {
			_executionHistory = new Dictionary<Guid, List<Execution>>();
			_parentExecutionId = Guid.Empty;
			this.Enabled = true;
		}


		#region Persisted properties

		[DataMember(Order = 1)]
		public Guid Id { get; set; }

		[DataMember(EmitDefaultValue = false, IsRequired = false, Order = 2)]
		public string Name { get; set; }

		[DataMember(EmitDefaultValue = false, IsRequired = false, Order = 3)]
		public string NameEx { get; set; }

		[DataMember( EmitDefaultValue = false, Order = 4 )]
		public bool Enabled { get; set; }

		#endregion Persisted properties

		/// <summary>
		/// Counts executions under every parent id, unlike History, which holds only the current
		/// parent's list.
		/// </summary>
		public int TotalExecutions {
			get {
				int count = 0;
				foreach( List<Execution> execList in _executionHistory.Values ) {
					count += execList.Count;
				}
				return count;
			}
		}

		public List<Execution> History {
			get {
				// Creates the list on first access for a parent id, so reading History never
				// returns null.
				if( !_executionHistory.ContainsKey( _parentExecutionId ) || _executionHistory[_parentExecutionId] == null ) {
					_executionHistory[_parentExecutionId] = new List<Execution>();
				}
				return _executionHistory[_parentExecutionId];
			}
		}

		public Execution LatestExecution {
			get { return _latestExecution; }
		}

		[DataMember(EmitDefaultValue = false, IsRequired = false, Order = 5)]
		public Action Next {
			get { return _next; }
			// Setting Next also sets Previous on the new step; assigning null ends the chain here.
			set {
				_next = value;
				if( _next != null ) {
					_next.Previous = this;
				}
			}
		}

		public Action Previous { get; private set; }

		public bool IsFirst {
			get { return this.Previous == null; }
		}

		public bool IsLast {
			get { return this.Next == null; }
		}

		public Action First {
			get {
				Action first = this;
				while( !first.IsFirst ) {
					first = first.Previous;
				}
				return first;
			}
		}

		public Action Last {
			get {
				Action current = this;
				while( !current.IsLast ) {
					current = current.Next;
				}
				return current;
			}
		}

		public void AddExecution( Execution execution ) {
			History.Add( execution );
		}

		private int GetNextIteraton() {
			return History.Count + 1;
		}

		public virtual Execution OnExecuting( Guid runId ) {
			Execution execution = new Execution( runId );
			// Iteration is computed before AddExecution, so two earlier runs under this parent
			// give iteration 3; adding first would give 4.
			execution.Begin( this.GetNextIteraton() );
			this._latestExecution = execution;
			this.AddExecution( execution );
			return execution;
		}

		public void SetParentExecutionId( Guid value ) {
			_parentExecutionId = value;
		}

		public virtual void OnExecuted( Execution execution, ActionResult result ) {
			execution.End( result );
		}

		/// <summary>
		/// Builds a case-insensitive map from property name to text, then replaces each token in
		/// Name. Example: with Name "Build ${target|Debug}" and a Target property of "Release" the
		/// result is "Build Release"; with no such property it is "Build Debug"; with no property
		/// and no fallback the token stays as written.
		/// </summary>
		public string GetExpandedName() {
			PropertyInfo[] propList = GetType().GetProperties();
			Dictionary<string, string> propDictionary = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
			foreach( PropertyInfo property in propList ) {
				object value = null;
				// Array values are joined with ", ", and a null property value becomes an empty
				// string.
				if( property.PropertyType.IsArray ) {
					Array arrayValue = ( Array )property.GetValue( this, null );
					if( arrayValue != null ) {
						string[] strArray = new string[arrayValue.Length];
						for( int i = 0 ; i < arrayValue.Length ; i++ ) {
							strArray[i] = arrayValue.GetValue( i ).ToString();
						}
						value = string.Join( ", ", strArray );
					}
				}
				else {
					value = property.GetValue( this, null );
				}
				propDictionary.Add( property.Name, value == null ? "" : value.ToString() );
			}
			return expandExpr.Replace( this.Name, delegate( Match m ) {
				string key = m.Groups[1].Value;
				if( propDictionary.ContainsKey( key ) ) {
					return propDictionary[key];
				}
				else if( m.Groups[2].Success ) {
					return m.Groups[2].Value;
				}
				else {
					return m.Value;
				}
			} );
		}

		[OnDeserialized]
		private void Deserialized( StreamingContext streamingContext ) {
			// Constructors do not run under data contract deserialization, so the history must be
			// created here or History would throw on its first use.
			_executionHistory = new Dictionary<Guid, List<Execution>>();
			_parentExecutionId = Guid.Empty;

			this.OnDeserialized();
		}

		#region IPlugIn Members

		public virtual string GetPlugInName() {
			// Uses the PlugInAttribute name when the concrete type has one, otherwise the type
			// name.
			PlugInAttribute plugInAttribute = Attribute.GetCustomAttribute(this.GetType(), typeof(PlugInAttribute)) as PlugInAttribute;
			if (plugInAttribute != null)
				return plugInAttribute.Name;

			return this.GetType().Name;
		}

		public virtual bool SetPropertyValue( string propertyName, string value ) {
			return false;
		}

		public virtual bool GetPropertyValue( string propertyName, out string value ) {
			value = null;
			return false;
		}

		public virtual bool Validate() {
			return true;
		}

		/// <summary>
		/// Passes the call down the Next chain, so calling it on the first step reaches every step.
		/// </summary>
		public virtual void Loaded( bool deserialized ) {
			if( this.Next != null ) {
				this.Next.Loaded( deserialized );
			}
		}

		#endregion

		public virtual void OnDeserialized() { }

		public bool HasChildren { get; set; }

		public virtual void UpdatePrivateProperties() { }

		public virtual List<PropertyInfo> GetProtectedProperties() {
			// Selects properties marked with PlugInPropertyAttribute, inherited included, whose
			// Protected text is non-empty or whose Type is Protected.
			List<PropertyInfo> properties = GetType().GetProperties().Where( p => p.GetCustomAttributes( typeof( PlugInPropertyAttribute ), true )
				.Select(ca => ( PlugInPropertyAttribute )ca)
				.Where(pip => !string.IsNullOrEmpty(pip.Protected) || pip.Type == PlugInPropertyType.Protected)
				.Any() )
				.ToList();
			return properties;
		}

		public virtual object GetDecryptedValue( string propertyName ) {
			return null;
		}

		public virtual void SetProtectedProperties() { }
		

		public virtual void ResetPrivateProperties() {
			// Protected properties are handled first; then every property marked
			// PrivateFieldAttribute is set to null and, where the TypeDescriptor reports it
			// resettable, reset to its default.
			this.SetProtectedProperties();

			List<PropertyInfo> properties = GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(PrivateFieldAttribute), true)
				.Select(ca => (PrivateFieldAttribute)ca).Any()).ToList();

			foreach (PropertyInfo privateProperty in properties) {
				privateProperty.SetValue(this, null, null);
				var name = privateProperty.Name;
				var property = TypeDescriptor.GetProperties(this)[name] as PropertyDescriptor;
				if (property.CanResetValue(this))
					property.ResetValue(this);
			}
		}
	}

}

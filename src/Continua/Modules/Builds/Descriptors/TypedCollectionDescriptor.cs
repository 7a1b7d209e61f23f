/*
 * Implements the query members of a typed collection descriptor: TryGetMember maps a
 * case-insensitive member name to a function or property descriptor bound to one of the *Func
 * methods below. Each function reads its data through GetParentValueAsCollection, which takes the
 * parent descriptor's GetObject value and copies it into an array of TItemDetails. Filtering goes
 * through WhereFunc, which First, Last and Any reuse when given parameters; it tests a named entry
 * in each item's Properties map against a string with one of the WhereOperators. Missing parents,
 * bad parameters and empty results for First, Last and Item throw QueryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Descriptors
{
	public abstract class TypedCollectionDescriptor<TItem, TItemDetails> : CollectionDescriptor where TItemDetails : ICollectionItemDetails<TItem>
	{
		/// <summary>
		/// items holds the raw objects and only feeds GetValue; itemDetails is what GetObject hands
		/// to the query functions.
		/// </summary>
		protected IEnumerable<TItem> items;
		protected IEnumerable<TItemDetails> itemDetails;

		public abstract IDescriptor ItemDescriptor { get; }

		public override IDescriptor Parent { get; set; }

		public abstract TypedCollectionDescriptor<TItem, TItemDetails> CollectionDescriptor { get; }

		/// <summary>
		/// With no parameters this takes the whole parent collection; with parameters it filters
		/// through WhereFunc first, so First(property, operator, value) returns the first match. A
		/// null filter result, which WhereFunc gives for an operator number outside WhereOperators,
		/// and an empty result both throw instead of returning null.
		/// </summary>
		protected object FirstFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null) {
				throw new QueryException("Parent is null for First function");
			}

			IEnumerable<TItemDetails> collection;
			if (parameters.Length < 1) {
				collection = GetParentValueAsCollection(parent, "First");
			} else {
				collection = WhereFunc(parent, parameters, "First") as IEnumerable<TItemDetails>;
			}

			if (collection == null) {
				throw new QueryException($"Collection is missing for First function on '{parent.FullPath}'");
			}

			if (!collection.Any()) {
				throw new QueryException($"Collection is empty for First function on '{parent.FullPath}'");
			}

			return collection.FirstOrDefault();
		}

		/// <summary>
		/// Mirrors FirstFunc with the same checks and messages, returning the final element of the
		/// unfiltered or filtered sequence.
		/// </summary>
		protected object LastFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null) {
				throw new QueryException("Parent is null for Last function");
			}

			IEnumerable<TItemDetails> collection;
			if (parameters.Length < 1) {
				collection = GetParentValueAsCollection(parent, "Last");
			} else {
				collection = WhereFunc(parent, parameters, "Last") as IEnumerable<TItemDetails>;
			}

			if (collection == null) {
				throw new QueryException($"Collection is missing for Last function on '{parent.FullPath}'");
			}

			if (!collection.Any()) {
				throw new QueryException($"Collection is empty for Last function on '{parent.FullPath}'");
			}

			return collection.LastOrDefault();
		}

		/// <summary>
		/// Only the first parameter is read, as a zero-based index. A non-numeric or negative value
		/// and a value at or past the count both throw; for a collection of three, "2" returns the
		/// third item and "3" throws.
		/// </summary>
		protected object ItemFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null) {
				throw new QueryException("Parent is null for Item function");
			}

			var collection = GetParentValueAsCollection(parent, "Item");

			if (collection == null) {
				throw new QueryException($"Parent collection is missing for Item function on '{parent.FullPath}'");
			}

			if (parameters.Length < 1) {
				throw new QueryException($"No index provided for Item function on '{parent.FullPath}'");
			}

			var param = parameters[0];
			if (!int.TryParse(param, out var index) || index < 0) {
				throw new QueryException($"Index '{param}' out of range for Item function on '{parent.FullPath}'");
			}

			if (index >= collection.Count()) {
				throw new QueryException($"Index '{index}' out of range for Item function on '{parent.FullPath}'");
			}

			return collection.ElementAtOrDefault(index);
		}

		/// <summary>
		/// Unlike First and Last it does not throw for a missing filter result: a null from
		/// WhereFunc becomes false. Errors raised inside WhereFunc, such as too few parameters or
		/// an unknown property, still propagate.
		/// </summary>
		protected object AnyFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null) {
				throw new QueryException("Parent is null for Any function");
			}

			IEnumerable<TItemDetails> collection;
			if (parameters.Length < 1) {
				collection = GetParentValueAsCollection(parent, "Any");
			} else {
				collection = WhereFunc(parent, parameters, "Any") as IEnumerable<TItemDetails>;
			}

			if (collection == null) {
				return false;
			}

			return collection.Any();
		}

		protected object WhereFunc(IDescriptor parent, string[] parameters)
		{
			return WhereFunc(parent, parameters, "Where");
		}

		/// <summary>
		/// functionName only labels error messages, so First, Last and Any report under their own
		/// names. Property, operator and value are required; a fourth parameter, parsed as a bool,
		/// turns on case-insensitive comparison.
		/// </summary>
		protected object WhereFunc(IDescriptor parent, string[] parameters, string functionName)
		{
			if (parent == null) {
				throw new QueryException($"Parent is null for {functionName} function");
			}

			if (parameters.Length < 3) {
				throw new QueryException($"Wrong number of parameters for {functionName} function on '{parent.FullPath}'");
			}

			var collection = GetParentValueAsCollection(parent, functionName);

			if (collection == null) {
				throw new QueryException($"Collection is missing for {functionName} function on '{parent.FullPath}'");
			}

			// An empty collection is returned before the property and operator are validated, so
			// bad arguments on an empty collection are not reported.
			if (collection.Count() < 1) {
				return collection;
			}

			var param0 = parameters[0];
			if (string.IsNullOrEmpty(param0)) {
				throw new QueryException($"First parameter is missing or empty for {functionName} function on '{parent.FullPath}'");
			}

			// Only the first item's keys are checked, while the predicates below index
			// Properties[propertyName] on every item, so all items are expected to share the same
			// keys. Surrounding whitespace is trimmed, so " Name " selects Name.
			var propertyName = param0.Trim();
			if (!collection.First().Properties.ContainsKey(param0.Trim())) {
				throw new QueryException($"Invalid property name '{propertyName}' specified for {functionName} function on '{parent.FullPath}'");
			}

			var param1 = parameters[1];
			// Operator names match case-insensitively, so "contains" selects Contains.
			// Enum.TryParse also accepts numeric strings; a number outside the enum passes here
			// but matches no case below and reaches the final return null.
			if (!Enum.TryParse<WhereOperators>(param1, true, out var requestedOperator)) {
				throw new QueryException($"Invalid operator name '{param1}' specified for {functionName} function on '{parent.FullPath}'");
			}

			var param2 = parameters[2];

			// An empty comparison value matches nothing for every operator, negated ones included,
			// so First and Last throw as empty and Any gives false.
			if (string.IsNullOrEmpty(param2)) {
				return Array.Empty<TItemDetails>();
			}

			var ignoreCase = false;
			if (parameters.Length > 3) {
				// A value that is not a valid bool leaves ignoreCase false.
				bool.TryParse(parameters[3], out ignoreCase);
			}

			var comparer = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

			// Each case returns a deferred Where, so predicates run, and a malformed regex pattern
			// raises its error, only when the result is enumerated, for example by Any() in
			// FirstFunc. In every predicate a property whose ToString is empty or equals its type
			// name, which object.ToString returns when not overridden, counts as having no value:
			// positive operators reject it and negated ones accept it.
			switch (requestedOperator) {
				case WhereOperators.Equals:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return false;
						}

						if (value == v.GetType().ToString()) {
							return false;
						}

						// Example: value "Build" against "build" matches only when ignoreCase is
						// true, since Ordinal compares exact characters.
						return value.Equals(param2, comparer);
					});
				case WhereOperators.DoesNotEqual:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return true;
						}

						if (value == v.GetType().ToString()) {
							return true;
						}

						return !value.Equals(param2, comparer);
					});
				case WhereOperators.Contains:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return false;
						}

						if (value == v.GetType().ToString()) {
							return false;
						}

						return value.IndexOf(param2, comparer) > -1;
					});
				case WhereOperators.DoesNotContain:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return true;
						}

						if (value == v.GetType().ToString()) {
							return true;
						}

						return value.IndexOf(param2, comparer) == -1;
					});
				case WhereOperators.StartsWith:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return false;
						}

						if (value == v.GetType().ToString()) {
							return false;
						}

						return value.StartsWith(param2, comparer);
					});
				case WhereOperators.DoesNotStartWith:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return true;
						}

						if (value == v.GetType().ToString()) {
							return true;
						}

						return !value.StartsWith(param2, comparer);
					});
				case WhereOperators.EndsWith:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return false;
						}

						if (value == v.GetType().ToString()) {
							return false;
						}

						return value.EndsWith(param2, comparer);
					});
				case WhereOperators.DoesNotEndWith:
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return true;
						}

						if (value == v.GetType().ToString()) {
							return true;
						}

						return !value.EndsWith(param2, comparer);
					});
				case WhereOperators.IsRegexMatch:
					// param2 is used as a regular expression pattern, not literal text; ignoreCase
					// maps to RegexOptions.IgnoreCase.
					var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return false;
						}

						if (value == v.GetType().ToString()) {
							return false;
						}

						return Regex.IsMatch(value, param2, options);
					});
				case WhereOperators.IsNotRegexMatch:
					options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
					return collection.Where(x => {
						var v = x.Properties[propertyName];
						var value = v.ToString();

						if (string.IsNullOrEmpty(value)) {
							return true;
						}

						if (value == v.GetType().ToString()) {
							return true;
						}

						return !Regex.IsMatch(value, param2, options);
					});
			}

			return null;
		}

		/// <summary>
		/// Has no null-parent check of its own; a null parent fails the type test in
		/// GetParentValueAsCollection and throws there. An empty collection, including a parent
		/// value that is not a TItemDetails sequence, gives true.
		/// </summary>
		private object IsEmptyFunc(IDescriptor parent, string[] parameters)
		{
			var collection = GetParentValueAsCollection(parent, "IsEmpty");
			if (collection == null || !collection.Any()) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Backs the Count property; as with IsEmpty, a parent value that is not a TItemDetails
		/// sequence counts as 0 items.
		/// </summary>
		private object CountFunc(IDescriptor parent)
		{
			var collection = GetParentValueAsCollection(parent, "Count");
			if (collection == null) {
				return 0;
			}
			return collection.Count();
		}

		/// <summary>
		/// Projects one named property of every item to a string, using the same no-value rule as
		/// WhereFunc: empty or type-name ToString results become string.Empty, so the output has
		/// one entry per item. On an empty collection it returns an empty string sequence without
		/// validating the property name.
		/// </summary>
		protected object SelectFunc(IDescriptor parent, string[] parameters)
		{
			if (parent == null) {
				throw new QueryException("Parent is null for Select function");
			}

			if (parameters.Length < 1) {
				throw new QueryException($"Wrong number of parameters for Select function on '{parent.FullPath}'");
			}

			var collection = GetParentValueAsCollection(parent, "Select");

			if (collection == null) {
				throw new QueryException($"Collection is missing for Select function on '{parent.FullPath}'");
			}

			if (collection.Count() < 1) {
				return collection.Select((x => string.Empty));
			}

			var param0 = parameters[0];
			if (string.IsNullOrEmpty(param0)) {
				throw new QueryException($"First parameter is missing or empty for Select function on '{parent.FullPath}'");
			}

			var propertyName = param0.Trim();
			if (!collection.First().Properties.ContainsKey(param0.Trim())) {
				throw new QueryException($"Invalid property name '{propertyName}' specified for Select function on '{parent.FullPath}'");
			}

			return collection.Select((x => {
				var v = x.Properties[propertyName];
				var value = v.ToString();

				if (string.IsNullOrEmpty(value)) {
					return string.Empty;
				}

				if (value == v.GetType().ToString()) {
					return string.Empty;
				}

				return value;
			}));
		}

		/// <summary>
		/// The parent must be a TypedCollectionDescriptor with the same type arguments, or the call
		/// throws; a null parent takes that path too. A null value throws, while a value of another
		/// type is treated as an empty collection. ToArray takes one snapshot per call, so the
		/// Count, First and predicate passes in the callers read the same items instead of
		/// re-running a deferred source such as StagesDescriptor's itemDetails.
		/// </summary>
		protected IEnumerable<TItemDetails> GetParentValueAsCollection(IDescriptor parent, string functionName)
		{
			if (!(parent is TypedCollectionDescriptor<TItem, TItemDetails> collectionDesc)) {
				throw new QueryException($"Function {functionName} parent is missing");
			}

			var parentValue = collectionDesc.GetObject();
			if (parentValue == null) {
				throw new QueryException($"Function {functionName} parent '{parent.FullPath}' has no value");
			}

			var collection = parentValue as IEnumerable<TItemDetails>;
			if (collection == null) {
				return Array.Empty<TItemDetails>();
			}

			return collection.ToArray();
		}

		/// <summary>
		/// Member names are matched case-insensitively via ToLower. First and Last are overloaded
		/// with a parameterless form and a filtering form taking Where's parameters. Item, First
		/// and Last are typed with ItemDescriptor, Where with CollectionDescriptor, Any and IsEmpty
		/// as booleans, Select as a string collection, and Count as a numeric property rather than
		/// a function. Unknown names return false with descriptor null.
		/// </summary>
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			// ignoreCase is the only optional parameter; Where, Any and the filtering First and
			// Last share this list.
			var whereParameters = new[] {
				new ParameterDefinition("property", typeof(string), true),
				new ParameterDefinition("operator", typeof(string), true),
				new ParameterDefinition("value", typeof(string), true),
				new ParameterDefinition("ignoreCase", typeof(bool), false)
			};

			switch (name.ToLower()) {
				case "first":
					var firstFuncOvDesc = new OverloadedFunctionDescriptor();

					var firstFunc = new FunctionDescriptor(this, ItemDescriptor, FirstFunc, Array.Empty<ParameterDefinition>(), "Gets first item from collection");
					firstFuncOvDesc.FunctionDescriptors.Add(firstFunc);

					// The help text is built from Enum.GetNames on WhereOperators, so adding an
					// operator updates it.
					var firstWhereFunc = new FunctionDescriptor(this, ItemDescriptor, FirstFunc, whereParameters, "Gets first matching item from collection for given field using given operator (" + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true) + ")");

					firstFuncOvDesc.FunctionDescriptors.Add(firstWhereFunc);

					descriptor = firstFuncOvDesc;
					return true;
				case "last":
					var lastFuncOvDesc = new OverloadedFunctionDescriptor();

					var lastFunc = new FunctionDescriptor(this, ItemDescriptor, LastFunc, Array.Empty<ParameterDefinition>(), "Gets last item from collection");
					lastFuncOvDesc.FunctionDescriptors.Add(lastFunc);

					var lastWhereFunc = new FunctionDescriptor(this, ItemDescriptor, LastFunc, whereParameters, "Gets last matching item from collection for given field using given operator (" + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true) + ")");

					lastFuncOvDesc.FunctionDescriptors.Add(lastWhereFunc);

					descriptor = lastFuncOvDesc;
					return true;
				case "item":
					var itemParameters = new[] {
						new ParameterDefinition("index", typeof(int), true)
					};
					descriptor = new FunctionDescriptor(this, ItemDescriptor, ItemFunc, itemParameters, "Gets an item in a collection by zero-based index number");
					return true;
				case "where":
					descriptor = new FunctionDescriptor(this, CollectionDescriptor, WhereFunc, whereParameters, "Gets matching items from collection for given field using given operator (" + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true) + ")");
					return true;
				case "any":
					// Any is registered only with the Where parameter list, while AnyFunc itself
					// also handles an empty parameter array by testing the whole collection.
					descriptor = new FunctionDescriptor(this, new BooleanDescriptor(), AnyFunc, whereParameters, "Returns true if there are any matching items in collection for given field using given operator (" + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true) + ")");
					return true;
				case "count":
					descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), CountFunc, "Gets number of items in collection");
					return true;
				case "isempty":
					descriptor = new FunctionDescriptor(this, new BooleanDescriptor(), IsEmptyFunc, Array.Empty<ParameterDefinition>(), "Returns true if collection is empty");
					return true;
				case "select":
					var selectParameters = new[] {
						new ParameterDefinition("property", typeof(string), true)
					};
					descriptor = new FunctionDescriptor(this, new StringCollectionDescriptor(), SelectFunc, selectParameters, "Returns a string collection of property values");
					return true;
			}

			return false;
		}

		public override bool HasMembers()
		{
			return true;
		}

		/// <summary>
		/// Returns the item details when this descriptor holds them; otherwise defers to Parent,
		/// and yields null with no Parent, which GetParentValueAsCollection reports as having no
		/// value.
		/// </summary>
		public override object GetObject()
		{
			if (itemDetails != null) {
				return itemDetails;
			}

			return Parent?.GetObject();
		}

		/// <summary>
		/// The descriptor's value is the item count taken from items, not from itemDetails.
		/// </summary>
		public override object GetValue()
		{
			return items.Count();
		}

		/// <summary>
		/// Lists the same eight members TryGetMember accepts, in display casing; TryGetMember
		/// compares them lowercased.
		/// </summary>
		public override IEnumerable<string> GetMemberNames()
		{
			return new List<string>() {
				"First",
				"Last",
				"Item",
				"Where",
				"Count",
				"IsEmpty",
				"Select",
				"Any"
			};
		}

		/// <summary>
		/// Parsed by name from the Where operator parameter; each positive operator has a negated
		/// partner that accepts items with no usable value.
		/// </summary>
		protected enum WhereOperators
		{
			Equals,
			DoesNotEqual,
			Contains,
			DoesNotContain,
			StartsWith,
			DoesNotStartWith,
			EndsWith,
			DoesNotEndWith,
			IsRegexMatch,
			IsNotRegexMatch,
		}
	}
}

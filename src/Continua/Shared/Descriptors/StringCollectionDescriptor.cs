/*
 * Exposes a collection of strings to a query engine as named members. TryGetMember maps a member
 * name to a function or property descriptor bound to one of the private handler methods. Each
 * handler is later invoked with a parent descriptor and string parameters, and reads the parent's
 * strings through GetParentValueAsCollection. First, Last and Any can filter through WhereFunc,
 * which parses an operator name, a lookup value and an optional ignore-case flag. Join formats
 * items with optional trimming, empty-entry removal and quoting. Bad parameters or a parent with
 * no value raise QueryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    /// <summary>
    ///     A base descriptor for a collection of string values.
    /// </summary>
    public class StringCollectionDescriptor : CollectionDescriptor
    {
        /// <summary>
        /// Set only by the constructor that takes a collection; with the parameterless constructor
        /// it stays null and GetValue falls back to the Parent's object.
        /// </summary>
        private readonly IEnumerable<string> _collection;

        /// <summary>
        ///     Constructs a new instance
        /// </summary>
        public StringCollectionDescriptor()
        {
        }

        /// <summary>
        ///     Constructs a new instance with given collection contents
        /// </summary>
        /// <param name="collection"></param>
        public StringCollectionDescriptor(IEnumerable<string> collection)
        {
            _collection = collection;
        }

        /// <summary>
        ///     Returns the key name for the given property name.
        /// </summary>
        /// <param name="item">The name of the member with bracket index</param>
        /// <returns>Key name</returns>
        protected virtual string GetKey(string item)
        {
            // ToString on a string returns the same string, so the key is the item unchanged; a
            // null item throws NullReferenceException here.
            return item.ToString();
        }

        /// <summary>
        ///     Coerces given value to descriptor
        /// </summary>
        /// <param name="value">Value to attempt to coerce</param>
        /// <param name="descriptor">Resulting coerced descriptor</param>
        /// <returns>True on success otherwise false</returns>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            // A string collection cannot be built from a single text value, so coercion always
            // fails with a null descriptor.
            descriptor = null;
            return false;
        }

        /// <summary>
        ///     Returns the first string in the collection matching an optional lookup, or an empty string if nothing is found.
        /// </summary>
        /// <returns></returns>
        protected object FirstFunc(IDescriptor parent, string[] parameters)
        {
            // QueryException is thrown rather than returning empty, so a missing parent is
            // reported to the query author instead of silently yielding nothing.
            if (parent == null) throw new QueryException("Parent is null for First function on string collection");
            IEnumerable<string> collection;
            // With no parameters the whole collection is used. Any parameters go to WhereFunc,
            // which demands at least two, so a single parameter throws there. Example:
            // ["Alpha","beta","Beta"] with ("equals","beta","true") filters case-insensitively to
            // ["beta","Beta"] and returns "beta".
            if (parameters.Length < 1)
                collection = GetParentValueAsCollection(parent, "First");
            else
                collection = WhereFunc(parent, parameters, "First") as IEnumerable<string>;
            // WhereFunc returns null for an operator value outside the named cases, which lands
            // here as an empty string.
            if (collection == null) return string.Empty;
            if (!collection.Any()) return string.Empty;
            return collection.FirstOrDefault();
        }

        /// <summary>
        ///     Returns the last string in the collection matching an optional lookup, or an empty string if nothing is found.
        /// </summary>
        /// <returns></returns>
        protected object LastFunc(IDescriptor parent, string[] parameters)
        {
            if (parent == null) throw new QueryException("Parent is null for Last function on string collection");
            IEnumerable<string> collection;
            // Same selection as FirstFunc; with the filter example ["Alpha","beta","Beta"] and
            // ("equals","beta","true") this returns "Beta".
            if (parameters.Length < 1)
                collection = GetParentValueAsCollection(parent, "Last");
            else
                collection = WhereFunc(parent, parameters, "Last") as IEnumerable<string>;
            if (collection == null) return string.Empty;
            if (!collection.Any()) return string.Empty;
            return collection.LastOrDefault();
        }

        /// <summary>
        ///     Returns an item at a specified index in the string collection
        /// </summary>
        /// <returns></returns>
        protected object ItemFunc(IDescriptor parent, string[] parameters)
        {
            if (parent == null) throw new QueryException("Parent is null for Item function on string collection");
            // The collection is read before the index is checked, so a parent with no value is
            // reported ahead of a missing index.
            var collection = GetParentValueAsCollection(parent, "Item");
            if (collection == null)
                throw new QueryException("Parent collection is missing for Item function on '" + parent.FullPath + "'");
            if (parameters.Length < 1)
                throw new QueryException("No index provided for Item function on '" + parent.FullPath + "'");
            var index = parameters[0];
            // The index must parse as a non-negative int; "x" or "-1" throw, while an index past
            // the end is not an error.
            if (!int.TryParse(index, out var i) || i < 0)
                throw new QueryException("Index '" + index + "' out of range for Item function on '" +
                                         parent.FullPath + "'");
            // Example: for ["a","b"], index "1" returns "b" through Array.GetValue, and index "2"
            // returns an empty string.
            if (i >= collection.Count()) return string.Empty;
            return collection.GetValue(i);
        }

        /// <summary>
        ///     Determines whether any element of parent string collection matches a condition defined by optional parameters.
        /// </summary>
        /// <returns>True if any matching entries exist, otherwise false.</returns>
        protected object AnyFunc(IDescriptor parent, string[] parameters)
        {
            if (parent == null) throw new QueryException("Parent is null for Any function on string collection");
            IEnumerable<string> collection;
            // The zero-parameter path answers whether the collection has any item at all, as
            // IsEmpty does in reverse.
            if (parameters.Length < 1)
                collection = GetParentValueAsCollection(parent, "Any");
            else
                collection = WhereFunc(parent, parameters, "Any") as IEnumerable<string>;
            if (collection == null)
                return false;
            // Any stops at the first match, so for the lazy Where result only as many items are
            // tested as needed.
            return collection.Any();
        }

        /// <summary>
        /// Binds the Where member, using "Where" as the function name in error messages.
        /// </summary>
        protected object WhereFunc(IDescriptor parent, string[] parameters)
        {
            return WhereFunc(parent, parameters, "Where");
        }

        /// <summary>
        /// Matches string entries in collection against an optional filter defined in optional parameters
        /// and returns matching results.
        /// </summary>
        /// <param name="parent">Parent to string collection</param>
        /// <param name="parameters">hash-separated parameter list with operator name, string value parameter and optional ignore case flag.</param>
        /// <param name="functionName"></param>
        /// <returns>Collection with strings matching the filter. Empty collection if no parameters are specified.</returns>
        /// <exception cref="QueryException"></exception>
        protected object WhereFunc(IDescriptor parent, string[] parameters, string functionName)
        {
            if (parent == null) throw new QueryException("Parent is null for " + functionName + " function on string collection");
            // The parameter count is checked before the collection is read, so too few parameters
            // throw even when the collection is empty.
            if (parameters.Length < 2)
                throw new QueryException("Wrong number of parameters for " + functionName + " function on '" + parent.FullPath + "'");
            var collection = GetParentValueAsCollection(parent, functionName);
            if (collection == null) return Array.Empty<string>();
            // An empty collection is returned as is, before the operator is parsed, so an invalid
            // operator name on an empty collection does not throw.
            if (collection.Count() < 1) return collection;
            var operatorName = parameters[0];
            // Parsing ignores case, so "contains" and "CONTAINS" both select Contains.
            // Enum.TryParse also accepts numeric text, such as "2" for Contains.
            if (!Enum.TryParse(operatorName, true, out WhereOperators function))
                throw new QueryException("Invalid operator name '" + operatorName + "' specified for " + functionName + " function on '"
                                                        + parent.FullPath + "'");
            var lookup = parameters[1];
            if (string.IsNullOrEmpty(lookup))
                throw new QueryException("Second parameter is missing or empty for " + functionName + " function on '" + parent.FullPath + "'");
            var ignoreCase = false;
            // When parsing fails, bool.TryParse sets its out value to false, so an unreadable
            // third parameter means a case-sensitive match.
            if (parameters.Length > 2)
                bool.TryParse(parameters[2], out ignoreCase);
            // Ordinal comparisons compare character codes with no culture rules; the ignore-case
            // form only folds letter case.
            var stringComparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            switch (function)
            {
                // Each positive operator skips null entries and each negated one keeps them, so a
                // null item is never in both results. The Where results are lazy and are evaluated
                // when the caller enumerates them.
                case WhereOperators.Equals:
                    return collection.Where(x => x != null && x.Equals(lookup, stringComparison));
                case WhereOperators.DoesNotEqual:
                    return collection.Where(x => x == null || !x.Equals(lookup, stringComparison));
                case WhereOperators.Contains:
                    // IndexOf is used because it takes a StringComparison; a result above -1 means
                    // the lookup occurs somewhere in the item.
                    return collection.Where(x => x != null && x.IndexOf(lookup, stringComparison) > -1);
                case WhereOperators.DoesNotContain:
                    return collection.Where(x => x == null || x.IndexOf(lookup, stringComparison) == -1);
                case WhereOperators.StartsWith:
                    return collection.Where(x => x != null && x.StartsWith(lookup, stringComparison));
                case WhereOperators.DoesNotStartWith:
                    return collection.Where(x => x == null || !x.StartsWith(lookup, stringComparison));
                case WhereOperators.EndsWith:
                    return collection.Where(x => x != null && x.EndsWith(lookup, stringComparison));
                case WhereOperators.DoesNotEndWith:
                    return collection.Where(x => x == null || !x.EndsWith(lookup, stringComparison));
                case WhereOperators.IsRegexMatch:
                    {
                        // For the regex operators the lookup is the pattern itself, and the
                        // ignore-case flag maps to RegexOptions.IgnoreCase instead of a
                        // StringComparison.
                        var regexOptions = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                        return collection.Where(x => x != null && Regex.IsMatch(x, lookup, regexOptions));
                    }
                case WhereOperators.IsNotRegexMatch:
                    {
                        var regexOptions = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                        return collection.Where(x => x == null || !Regex.IsMatch(x, lookup, regexOptions));
                    }
                default:
                    // Reached for a numeric operator such as "42" that parses but matches no named
                    // case.
                    return null;
            }
        }

        private object IsEmptyFunc(IDescriptor parent, string[] parameters)
        {
            // There is no separate parent null check; GetParentValueAsCollection throws "parent is
            // missing" for a null parent because null fails the type test.
            var collection = GetParentValueAsCollection(parent, "IsEmpty");
            if (collection == null || !collection.Any())
                return true;
            return false;
        }

        private object JoinFunc(IDescriptor parent, string[] parameters)
        {
            if (parent == null) throw new QueryException("Parent is null for Join function on string collection");
            // The separator is required. An empty collection returns an empty string before the
            // separator is validated.
            if (parameters.Length < 1)
                throw new QueryException("Wrong number of parameters for Join function on '" + parent.FullPath + "'");
            var collection = GetParentValueAsCollection(parent, "Join");
            if (collection == null) return string.Empty;
            if (collection.Count() < 1) return string.Empty;
            var separator = parameters[0];
            if (string.IsNullOrEmpty(separator))
                throw new QueryException("First parameter is missing or empty for Join function on '" + parent.FullPath +
                                         "'");
            // A double quote is the default character, but quoting only happens when shouldQuote
            // is set by a recognised quoteType.
            var quote = '"';
            var shouldQuote = false;
            // ReSharper disable once InvertIf
            if ((parameters.Length > 1) && !string.IsNullOrWhiteSpace(parameters[1]))
            {
                // (s)ingle | (d)ouble | (n)one
                var quoteTypeStr = parameters[1].Trim();
                if (!string.IsNullOrEmpty(quoteTypeStr)
                    && !quoteTypeStr.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first letter is tested, ignoring case, so "single", "s" or "sq"
                    // choose a single quote and "double" or "d" a double quote; any other text
                    // throws.
                    if (quoteTypeStr.StartsWith("s", StringComparison.OrdinalIgnoreCase))
                        quote = '\'';
                    else if (quoteTypeStr.StartsWith("d", StringComparison.OrdinalIgnoreCase))
                        quote = '"';
                    else
                        throw new QueryException("The quoteType parameter '" + parameters[1]
                                                                             + "' is invalid for Join function on '"
                                                                             + parent.FullPath +
                                                                             "'. Valid options are 'single' or 'double'");

                    shouldQuote = true;
                }
            }

            var trimWhitespace = false;
            // Unlike the ignoreCase flag in WhereFunc, an unparsable trimWhitespace value throws
            // rather than defaulting to false.
            if (parameters.Length > 2)
            {
                // should we remove leading and trailing whitespace?
                if (!bool.TryParse(parameters[2], out var result))
                    throw new QueryException("The trimWhitespace parameter '" + parameters[2]
                                                                              + "' is not a valid boolean for Join function on '"
                                                                              + parent.FullPath + "'");
                trimWhitespace = result;
            }

            bool removeEmptyEntries = false;
            // ReSharper disable once InvertIf
            if (parameters.Length > 3)
            {
                // remove any empty entries?

                if (!bool.TryParse(parameters[3], out var result))
                    throw new QueryException("The removeEmptyEntries parameter '" + parameters[3]
                                                                                  + "' is not a valid boolean for Join function on '"
                                                                                  + parent.FullPath + "'");
                removeEmptyEntries = result;
            }

            // The steps run in order: trim, then drop empties, then quote. Trimming first lets
            // whitespace-only items be dropped, and quoting last keeps dropped items from becoming
            // empty quoted pairs.
            IEnumerable<string> results = collection.AsEnumerable();
            if (trimWhitespace) results = results.Select(x => x?.Trim());

            if (removeEmptyEntries) results = results.Where(x => !string.IsNullOrEmpty(x));

            // Each quote character inside an item is escaped with a backslash. Example: with
            // single quotes, it's becomes 'it\'s'. A null item becomes an empty quoted pair, ''.
            if (shouldQuote) results = results.Select(x => $"{quote}{x?.Replace(quote.ToString(), $"\\{quote}")}{quote}");

            // Example: ["a"," b ",""] with separator ",", quoteType "double", trimWhitespace true
            // and removeEmptyEntries true gives "a","b".
            return string.Join(separator, results);
        }

        private object CountFunc(IDescriptor parent)
        {
            // The count is an int from the materialised array. The null check returns 0, though
            // GetParentValueAsCollection returns an array or throws.
            var collection = GetParentValueAsCollection(parent, "Count");
            if (collection == null)
                return 0;
            return collection.Count();
        }

        private string[] GetParentValueAsCollection(IDescriptor parent, string functionName)
        {
            // Handlers are bound to this descriptor, but the parent passed at call time must
            // itself be a string collection descriptor, otherwise the call fails.
            if (!(parent is StringCollectionDescriptor listParent))
                throw new QueryException($"Function {functionName} parent is missing");
            var parentValue = listParent.GetObject();
            if (parentValue == null)
                throw new QueryException("Function " + functionName + " parent '" + parent.FullPath + "' has no value");
            var collection = parentValue as IEnumerable<string>;
            // A value that is not a sequence of strings yields an empty array rather than an
            // error, so functions see it as empty.
            if (collection == null)
                return Array.Empty<string>();
            // ToArray fixes the items once, so the handlers' repeated Count, Any and index calls
            // do not enumerate the source again.
            return collection.ToArray();
        }

        /// <summary>
        ///     Gets a descriptor for a specified member name.
        /// </summary>
        /// <returns>Specified member name or null if it has no specified member.</returns>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            // These three parameter definitions are shared by First, Last, Where and Any, so they
            // describe the same operator, value and ignoreCase arguments everywhere.
            ParameterDefinition[] queryOptionParms =
            {
                new ParameterDefinition("operator", typeof(string), true),
                new ParameterDefinition("value", typeof(string), true),
                new ParameterDefinition("ignoreCase", typeof(bool), false)
            };
            // Lowercasing the name makes member lookup case-insensitive, so "Count" and "count"
            // resolve alike.
            switch (name.ToLower())
            {
                case "first":
                {
                    // First is overloaded: one form takes no parameters and returns the first
                    // item; the other takes the filter parameters and returns the first matching
                    // item.
                    var function = new OverloadedFunctionDescriptor();
                    var function1 = new FunctionDescriptor(this, new TextDescriptor(), FirstFunc,
                        new ParameterDefinition[] { }, "Gets first item from collection");
                    function.FunctionDescriptors.Add(function1);
                    var function2 = new FunctionDescriptor(this, new TextDescriptor(), FirstFunc,
                        queryOptionParms, "Gets first matching item from collection using given operator ("
                                    + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.OnlySpaces, true) + ")");
                    function.FunctionDescriptors.Add(function2);
                    descriptor = function;
                    return true;
                }
                case "last":
                    {
                        // Last mirrors First with the same two overloads, using LastFunc for both.
                        var function = new OverloadedFunctionDescriptor();
                        var function1 = new FunctionDescriptor(this, new TextDescriptor(), LastFunc,
                            new ParameterDefinition[] { }, "Gets last item from collection");
                        function.FunctionDescriptors.Add(function1);
                        var function2 = new FunctionDescriptor(this, new TextDescriptor(), LastFunc,
                            queryOptionParms, "Gets last matching item from collection using given operator ("
                                        + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.OnlySpaces, true) + ")");
                        function.FunctionDescriptors.Add(function2);
                        descriptor = function;
                        return true;
                    }
                case "item":
                {
                    var parameters = new[]
                    {
                        new ParameterDefinition("index", typeof(int), true)
                    };
                    descriptor = new FunctionDescriptor(this, new TextDescriptor(), ItemFunc, parameters,
                        "Gets an item in a collection by zero-based index number");
                    return true;
                }
                case "where":
                    // Where declares a string collection result, so its output can be queried
                    // further, for example with Count or Join.
                    descriptor = new FunctionDescriptor(this, new StringCollectionDescriptor(), WhereFunc,
                        queryOptionParms, "Gets matching items from collection using given operator ("
                                    + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.OnlySpaces, true) + ") ");
                    return true;
                case "any":
                    descriptor = new FunctionDescriptor(this, new BooleanDescriptor(), AnyFunc,
                        queryOptionParms,
                        "Returns true if there are any matching items in collection using given operator ("
                                    + Enum.GetNames(typeof(WhereOperators)).ToCommaDelimitedList(IEnumerableExtensions.Quotes.OnlySpaces, true) + ") ");
                    return true;
                case "count":
                    // Count is registered as a property value, not a function, and takes no
                    // parameter list.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), CountFunc,
                        "Gets number of items in collection");
                    return true;
                case "isempty":
                    descriptor = new FunctionDescriptor(this, new BooleanDescriptor(), IsEmptyFunc,
                        new ParameterDefinition[] { }, "Returns true if collection is empty");
                    return true;
                case "join":
                    // Only the separator is required; quoteType, trimWhitespace and
                    // removeEmptyEntries are read by position in JoinFunc, so their order here
                    // must match.
                    ParameterDefinition[] joinParms =
                    {
                        new ParameterDefinition("separator", typeof(string), true),
                        new ParameterDefinition("quoteType", typeof(string), false),
                        new ParameterDefinition("trimWhitespace", typeof(bool), false),
                        new ParameterDefinition("removeEmptyEntries", typeof(bool), false)
                    };

                    descriptor = new FunctionDescriptor(
                        this,
                        new TextDescriptor(),
                        JoinFunc,
                        joinParms,
                        "Concatenates all the items in a string collection, using the specified separator"
                        + " between each item. The optional quoteType parameter can be 'single', 'double' or 'none' and is used to delimit each item");
                    return true;
            }

            // Any other name gives no member; the descriptor stays null.
            return false;
        }

        /// <summary>
        ///     Determines if the object has any members
        /// </summary>
        /// <returns>True if has members; otherwise false.</returns>
        public override bool HasMembers()
        {
            // Always true, because the eight members below exist for every string collection.
            return true;
        }

        /// <summary>
        ///     Returns string collection as-is
        /// </summary>
        /// <returns>String collection</returns>
        public override object GetValue()
        {
            // A collection given to the constructor takes priority; otherwise the value is
            // whatever the Parent holds, or null when there is no Parent.
            if (_collection != null) return _collection;

            return Parent?.GetObject();
        }

        /// <summary>
        ///     Returns names of members in string collection
        /// </summary>
        /// <returns>Enumerator of property names.</returns>
        public override IEnumerable<string> GetMemberNames()
        {
            // These names match the cases in TryGetMember; a member added in one place needs
            // adding in the other.
            return new List<string>
            {
                "First",
                "Last",
                "Item",
                "Join",
                "Where",
                "Count",
                "IsEmpty",
                "Any"
            };
        }

        /// <summary>
        /// A list of available string operators to use in Where lookup for string entries.
        /// </summary>
        private enum WhereOperators
        {
            /// <summary>
            /// WhereFunc matches these names case-insensitively, and TryGetMember lists them in
            /// member descriptions.
            /// </summary>
            Equals,
            DoesNotEqual,
            Contains,
            DoesNotContain,
            StartsWith,
            DoesNotStartWith,
            EndsWith,
            DoesNotEndWith,
            /// <summary>
            /// IsRegexMatch and IsNotRegexMatch treat the lookup value as a regular expression
            /// pattern.
            /// </summary>
            IsRegexMatch,
            IsNotRegexMatch
        }
    }
}

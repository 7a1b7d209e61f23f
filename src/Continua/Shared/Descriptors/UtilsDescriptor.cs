/*
 * Exposes a fixed set of utility functions as members of a descriptor: GUID and random value
 * generation, parsing text into typed values, and conditional and index-based selection.
 * TryGetMember matches a lower-cased name and builds a FunctionDescriptor or an
 * OverloadedFunctionDescriptor. That descriptor binds one of the protected handlers to its
 * parameter definitions, a description and a descriptor of the result type. Each handler receives
 * the parent descriptor and the arguments as strings, and it returns a boxed value. GetMemberNames
 * lists the same functions for enumeration. Names that are not handled here fall through to the
 * StringValueDescriptor base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;

namespace Continua.Shared.Descriptors
{
	/// <summary>
	/// Inherits from StringValueDescriptor, so any member name missing from the switch in
	/// TryGetMember is resolved by the base class.
	/// </summary>
	public class UtilsDescriptor : StringValueDescriptor
	{
		#region Constructors

		public UtilsDescriptor()
		{
			Description = "Utility functions for generating values for specific types";
		}

		#endregion
		#region Properties

		public override IDescriptor Parent { get; set; }

		#endregion

		#region Protected Methods

		/// <summary>
		/// The first argument, if there is one, becomes the Guid.ToString format; for example, "N"
		/// gives 32 digits without hyphens. Further arguments are ignored, and a format that
		/// Guid.ToString does not support makes it throw FormatException.
		/// </summary>
		protected object NewGuidFunc(IDescriptor parent, string[] parameters)
		{
			Guid guid = Guid.NewGuid();
		    string format = string.Empty;

			if (parameters.Length > 0)
				format = parameters[0];

		    return guid.ToString(format);
		}

		/// <summary>
		/// Returns the first argument unchanged, or an empty string when no argument is given.
		/// Extra arguments are ignored.
		/// </summary>
		protected object GetStringFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				return string.Empty;

			return parameters[0];
		}

		/// <summary>
		/// Requires one argument. Text that Decimal.TryParse rejects, such as "abc", yields 0
		/// rather than an error. Parsing follows the current culture, so "12.5" gives 12.5m only
		/// where '.' is the decimal separator.
		/// </summary>
		protected object GetNumberFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetNumber function");			

			if (!Decimal.TryParse(parameters[0], out decimal value))
				return Decimal.Zero;

			return value;
		}

		/// <summary>
		/// Backs the DateTime overload of GetNumber, which is why its error message names
		/// Utils.GetNumber. On success it returns the parsed value's Ticks as a long; on failure it
		/// returns a decimal zero.
		/// </summary>
		protected object GetNumberFromDateTimeFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetNumber function");

			if (!DateTimeDescriptor.TryParseValue(parameters[0], out DateTime value))
				return Decimal.Zero;

			return value.Ticks;
		}

		/// <summary>
		/// Boolean.TryParse accepts only "true" or "false", in any case and with surrounding
		/// whitespace. Any other text, such as "1" or "yes", returns false instead of throwing.
		/// </summary>
		protected object GetBooleanFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetBoolean function");
			
			if (!Boolean.TryParse(parameters[0], out bool value))
				return false;

			return value;
		}

		/// <summary>
		/// Unlike the number and boolean handlers, text that cannot be parsed throws QueryException
		/// instead of returning a default value. What counts as valid text is decided by
		/// DateTimeDescriptor.TryParseValue.
		/// </summary>
		protected object GetDateTimeFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetDateTime function");

		    var stringValue = parameters[0];

            if (!DateTimeDescriptor.TryParseValue(stringValue, out DateTime value))
				throw new QueryException("The parameter " + stringValue + "' is an invalid DateTime value for the Utils.GetDateTime function");

			return value;
		}

		/// <summary>
		/// The .Date step returns midnight of the parsed day, which discards any time part that
		/// DateDescriptor.TryParseValue kept. Invalid text throws QueryException.
		/// </summary>
		protected object GetDateFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetDate function");

            var stringValue = parameters[0];

            if (!DateDescriptor.TryParseValue(stringValue, out DateTime value))
				throw new QueryException("The parameter " + stringValue + "' is an invalid Date value for the Utils.GetDate function");

			return value.Date;
		}

		/// <summary>
		/// Invalid text throws QueryException. Rebuilding the value from hour, minute, second and
		/// millisecond drops any ticks below one millisecond.
		/// </summary>
		protected object GetTimeFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetTime function");

            var stringValue = parameters[0];

            if (!TimeDescriptor.TryParseValue(stringValue, out DateTime value))
				throw new QueryException("The parameter " + stringValue + "' is an invalid Time value for the Utils.GetTime function");

			// Keeps only the time of day and puts it on the date of Constants.Constants.MinDateTimeLocal, so
			// times parsed on different days compare equal.
			return new DateTime(Constants.Constants.MinDateTimeLocal.Year, Constants.Constants.MinDateTimeLocal.Month, Constants.Constants.MinDateTimeLocal.Day, value.Hour, value.Minute, value.Second, value.Millisecond);
		}

		/// <summary>
		/// Returns the parsed TimeSpan as is. Text that TimeSpanDescriptor.TryParseValue rejects
		/// throws QueryException.
		/// </summary>
		protected object GetTimeSpanFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.GetTimeSpan function");

            var stringValue = parameters[0];

            if (!TimeSpanDescriptor.TryParseValue(stringValue, out TimeSpan value))
				throw new QueryException("The parameter " + stringValue + "' is an invalid TimeSpan value for the Utils.GetTimeSpan function");

			return value;
		}

		/// <summary>
		/// Chooses the ConcurrentRandom.Next overload by argument count. Two or more arguments call
		/// Next(lower, upper) and ignore the rest, one argument calls Next(upper), and none calls
		/// Next(). Each bound that Int32.TryParse rejects becomes 0; for example, ("x", "10") calls
		/// Next(0, 10).
		/// </summary>
		protected object RandomNumberFunc(IDescriptor parent, string[] parameters)
		{
			int value;
			if (parameters.Length > 1)
			{
				if (!Int32.TryParse(parameters[0], out int lower))
					lower = 0;

				if (!Int32.TryParse(parameters[1], out int upper))
					upper = 0;

				value = ConcurrentRandom.Next(lower, upper);
			}
			else if (parameters.Length > 0)
			{
				if (!Int32.TryParse(parameters[0], out int upper))
					upper = 0;

				value = ConcurrentRandom.Next(upper);
			}
			else
			{
				value = ConcurrentRandom.Next();
			}

			return value;
		}

		/// <summary>
		/// The length must parse as an Int32, or QueryException is thrown. The string itself comes
		/// from Utils.Random.GetRandomString.
		/// </summary>
		protected object RandomStringFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for the Utils.RandomString function");

		    var stringValue = parameters[0];

            if (!Int32.TryParse(stringValue, out int length))
				throw new QueryException("The parameter " + stringValue + "' is an invalid integer value for the Utils.RandomString function");
            
			return Utils.Random.GetRandomString(length);
		}

		/// <summary>
		/// Exactly three arguments are required; the first check only gives a separate message for
		/// zero arguments. Only a condition that Boolean.TryParse reads as true selects the second
		/// argument. A false or unparseable condition, such as "yes", selects the third.
		/// </summary>
		protected object IfThenElseFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for IfThenElse function on '" + parent.FullPath + "'");

			if (parameters.Length != 3)
				throw new QueryException("Wrong number of parameters provided for IfThenElse function on '" + parent.FullPath + "'");
			
			if (Boolean.TryParse(parameters[0], out bool value))
			{
				if (value)
					return parameters[1];

				return parameters[2];
			}
			
			return parameters[2];
		}

		/// <summary>
		/// Accepts an index plus one to eight values, which matches the nine parameters declared in
		/// TryGetMember. Because parameters[0] holds the index, parameters[index] is the index-th
		/// value.
		/// </summary>
		protected object SelectByIndexFunc(IDescriptor parent, string[] parameters)
		{
			if (parameters.Length < 1)
				throw new QueryException("No parameters provided for SelectByIndex function on '" + parent.FullPath + "'");

			if (parameters.Length < 2 || parameters.Length > 9)
				throw new QueryException("Wrong number of parameters provided for SelectByIndex function on '" + parent.FullPath + "'");
			
			// A non-numeric index or one below 1 becomes 1. For example, ("0", "a", "b") returns
			// "a".
			if (!Int32.TryParse(parameters[0], out int index) || index < 1)
				index = 1;

			// Adapt selecting item to actual number of items
			var noOfItems = parameters.Length - 1;
			// Clamps the index to the last value. For example, ("5", "a", "b", "c") has 3 values,
			// so the index becomes 3 and the result is "c".
			if (index > noOfItems)
				index = noOfItems;

			return parameters[index];
		}

		/// <summary>
		/// Builds a new descriptor on every lookup; nothing is cached between calls. Each
		/// descriptor receives this instance as its parent and a new result-type descriptor, such
		/// as NumericDescriptor for numeric functions.
		/// </summary>
		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			var p = new ParameterDefinition[0];
			// Lower-casing the name makes the match case-insensitive, so "NewGuid" and "newguid"
			// resolve to the same function.
			switch (name.ToLower())
			{
				case "newguid":
					var functionNewGuidDescriptor = new OverloadedFunctionDescriptor();
					p = new ParameterDefinition[] { new ParameterDefinition("formatString", typeof(string), false) };
					// NewGuid is returned as a single FunctionDescriptor with one format
					// parameter. NewGuidFunc also runs when no argument is passed.
					var newGuidDescriptor1 = new FunctionDescriptor(this, new TextDescriptor(), NewGuidFunc, p, "Generates a new globally unique identifier, optionally with a specified format");
					descriptor = newGuidDescriptor1;
					return true;

				case "randomnumber":
					// All three overloads bind to RandomNumberFunc, which tells them apart only by
					// the number of arguments it receives.
					var functionRandomNumberDescriptor = new OverloadedFunctionDescriptor();
					p = new ParameterDefinition[0];
					var randomNumberDescriptor0 = new FunctionDescriptor(this, new NumericDescriptor(), RandomNumberFunc, p, "Generates a nonnegative random number");
					functionRandomNumberDescriptor.FunctionDescriptors.Add(randomNumberDescriptor0);
					p = new ParameterDefinition[] { new ParameterDefinition("maxValue", typeof(Int32), false) };
					var randomNumberDescriptor1 = new FunctionDescriptor(this, new NumericDescriptor(), RandomNumberFunc, p, "Generates a nonnegative random number less than the specified maximum");
					functionRandomNumberDescriptor.FunctionDescriptors.Add(randomNumberDescriptor1);
					p = new ParameterDefinition[] { new ParameterDefinition("minValue", typeof(Int32), true), new ParameterDefinition("maxValue", typeof(Int32), true) };
					var randomNumberDescriptor2 = new FunctionDescriptor(this, new NumericDescriptor(), RandomNumberFunc, p, "Generates a nonnegative random number within a specified range");
					functionRandomNumberDescriptor.FunctionDescriptors.Add(randomNumberDescriptor2);

					descriptor = functionRandomNumberDescriptor;
					return true;

				case "randomstring":
					p = new ParameterDefinition[] { new ParameterDefinition("length", typeof(Int32), true) };
					var randomStringDescriptor = new FunctionDescriptor(this, new TextDescriptor(), RandomStringFunc, p, "Generates a random string with a specified length");
					descriptor = randomStringDescriptor;
					return true;

				case "getstring":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), false) };
					var getStringDescriptor = new FunctionDescriptor(this, new TextDescriptor(), GetStringFunc, p, "Parses specified value or variable to a string, allowing string operations and functions");
					descriptor = getStringDescriptor;
					return true;

				case "getnumber":
					// The two overloads use different handlers: a Decimal parameter maps to
					// GetNumberFunc, and a DateTime parameter maps to GetNumberFromDateTimeFunc.
					var functionGetNumberDescriptor = new OverloadedFunctionDescriptor();
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(Decimal), true) };
					var getNumberDescriptor = new FunctionDescriptor(this, new NumericDescriptor(), GetNumberFunc, p, "Parses specified value or variable to a number, allowing numeric operations and functions");
					functionGetNumberDescriptor.FunctionDescriptors.Add(getNumberDescriptor);
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(DateTime), true) };
					var getNumberFromDateTimeDescriptor = new FunctionDescriptor(this, new NumericDescriptor(), GetNumberFromDateTimeFunc, p, "Returns the number of ticks in a specified date-time value.");
					functionGetNumberDescriptor.FunctionDescriptors.Add(getNumberFromDateTimeDescriptor);

					descriptor = functionGetNumberDescriptor;
					return true;

				case "getboolean":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), true) };
					var getBooleanDescriptor = new FunctionDescriptor(this, new BooleanDescriptor(), GetBooleanFunc, p, "Parses specified value or variable to a boolean, allowing boolean operations and functions");
					descriptor = getBooleanDescriptor;
					return true;

				case "getdatetime":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), true) };
					var getDateTimeDescriptor = new FunctionDescriptor(this, new DateTimeDescriptor(), GetDateTimeFunc, p, "Parses specified value or variable to a date-time, allowing date-time operations and functions");
					descriptor = getDateTimeDescriptor;
					return true;

				case "gettime":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), true) };
					var getTimeDescriptor = new FunctionDescriptor(this, new TimeDescriptor(), GetTimeFunc, p, "Parses specified value or variable to a time, allowing time operations and functions");
					descriptor = getTimeDescriptor;
					return true;

				case "getdate":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), true) };
					var getDateDescriptor = new FunctionDescriptor(this, new DateDescriptor(), GetDateFunc, p, "Parses specified value or variable to a date, allowing date operations and functions");
					descriptor = getDateDescriptor;
					return true;

				case "gettimespan":
					p = new ParameterDefinition[] { new ParameterDefinition("value", typeof(string), true) };
					var getTimeSpanDescriptor = new FunctionDescriptor(this, new TimeSpanDescriptor(), GetTimeSpanFunc, p, "Parses specified value or variable to a timespan, allowing timespan operations and functions");
					descriptor = getTimeSpanDescriptor;
					return true;

				case "ifthenelse":
					// The parameter order matches the indexes that IfThenElseFunc reads: condition
					// at 0, then at 1, otherwise at 2.
					p = new ParameterDefinition[]{
							new ParameterDefinition("condition", typeof(string), true),
							new ParameterDefinition("then", typeof(string), true),
							new ParameterDefinition("otherwise", typeof(string), true)
						};
					var ifThenElseDescriptor = new FunctionDescriptor(this, new TextDescriptor(), IfThenElseFunc, p, "Returns one of two values depending on a boolean condition");
					descriptor = ifThenElseDescriptor;
					return true;

				case "selectbyindex":
					// One index followed by eight value slots gives the nine-argument ceiling that
					// SelectByIndexFunc checks.
					p = new ParameterDefinition[]{
							new ParameterDefinition("index", typeof(int), true),
							new ParameterDefinition("value1", typeof(string), true),
							new ParameterDefinition("value2", typeof(string), false),
							new ParameterDefinition("value3", typeof(string), false),
							new ParameterDefinition("value4", typeof(string), false),
							new ParameterDefinition("value5", typeof(string), false),
							new ParameterDefinition("value6", typeof(string), false),
							new ParameterDefinition("value7", typeof(string), false),
							new ParameterDefinition("value8", typeof(string), false)
						};
					var selectByIndexDescriptor = new FunctionDescriptor(this, new TextDescriptor(), SelectByIndexFunc, p, "Returns the value corresponding to the given 1-based index (1–8).");
					descriptor = selectByIndexDescriptor;
					return true;
					
				default:
					// Any name not listed above is delegated to StringValueDescriptor, so its
					// members stay reachable.
					return base.TryGetMember(name, out descriptor);
			}
		}
		
		/// <summary>
		/// Always reports true, because the utility functions are present whatever the value.
		/// </summary>
		public override bool HasMembers()
		{
			return true;
		}

		/// <summary>
		/// Gives the display casing of each function, and these names must match the lower-cased
		/// cases in TryGetMember. A new function has to be added in both places. The base class's
		/// names are appended after these through Concat.
		/// </summary>
		public override IEnumerable<string> GetMemberNames()
		{
			return new string[] { "NewGuid", "RandomNumber", "RandomString",
						"GetString", 
						"GetNumber", 
						"GetBoolean",
						"GetDateTime", "GetTime",
						"GetDate", "GetTimeSpan",
						"IfThenElse", "SelectByIndex"
			}.Concat(base.GetMemberNames());
		}

		#endregion
	}
}

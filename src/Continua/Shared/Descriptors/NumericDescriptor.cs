/*
 * Wraps a decimal so query expressions can read it, compare it and call arithmetic and rounding
 * functions on it. Looking up a member by name returns a new FunctionDescriptor. It binds this
 * node as parent to one of the protected *Func methods, with a placeholder return descriptor and
 * the parameter definitions. Each *Func receives the parent descriptor and the argument texts. It
 * reads the parent's number through GetParentValueAsNumber, checks the argument count, parses the
 * argument and returns the result. A node either holds its own value or, when built without one,
 * takes its value from Parent.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class NumericDescriptor : ObjectDescriptor, INumericDescriptor
    {
        /// <summary>
        /// Null when the parameterless constructor was used. GetValue then falls back to Parent,
        /// and TryGetMember uses such empty nodes only as placeholder return descriptors.
        /// </summary>
        private readonly decimal? _value;

        public NumericDescriptor()
        {
            _value = null;
        }

        public NumericDescriptor(decimal value)
        {
            _value = value;
        }

        /// <summary>
        /// Read by GetValue only when no own value was given.
        /// </summary>
        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// Checks run in a fixed order: parent first, then argument count, then parsing. A bad
        /// parent is therefore reported even when the arguments are also wrong. Example: parent 2.5
        /// with argument "1.25" returns 3.75.
        /// </summary>
        protected object AddFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Add");

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for Add function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Add function on '" + parent.FullPath + "'");
            }

            // decimal.TryParse uses the current culture, so whether text such as "1,5" counts as a
            // number depends on the machine's settings.
            if (!decimal.TryParse(parameters[0], out decimal parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Add function on '" + parent.FullPath + "' does not evaluate as a number");
            }

            return parentValue + parameter;
        }

        /// <summary>
        /// Computes parent minus argument, never the reverse: parent 10 with "3.5" gives 6.5.
        /// </summary>
        protected object SubtractFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Subtract");

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for Subtract function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Subtract function on '" + parent.FullPath + "'");
            }

            if (!decimal.TryParse(parameters[0], out decimal parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Subtract function on '" + parent.FullPath + "' does not evaluate as a number");
            }

            return parentValue - parameter;
        }

        /// <summary>
        /// Decimal division keeps about 28 significant digits, so 10 with "3" gives
        /// 3.3333333333333333333333333333. An argument of "0" parses, and the division then throws
        /// DivideByZeroException rather than QueryException.
        /// </summary>
        protected object DivideFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Divide");

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for Divide function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Divide function on '" + parent.FullPath + "'");
            }

            if (!decimal.TryParse(parameters[0], out decimal parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Divide function on '" + parent.FullPath + "' does not evaluate as a number");
            }

            return parentValue / parameter;
        }

        /// <summary>
        /// Both operands become integers before dividing, and the result is an int, not a decimal.
        /// </summary>
        protected object IntegerDivideFunc(IDescriptor parent, string[] parameters)
        {
            // Math.Round uses banker's rounding, so 7.5 becomes 8 and 6.5 becomes 6. The int cast
            // throws OverflowException when the rounded parent is outside the int range.
            var parentValue = (int)Math.Round(GetParentValueAsNumber(parent, "IntegerDivide"));

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for IntegerDivide function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for IntegerDivide function on '" + parent.FullPath + "'");
            }

            // The argument must be integer text, so "2.0" fails here with a QueryException even
            // though it is numeric.
            if (!int.TryParse(parameters[0], out int parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for IntegerDivide function on '" + parent.FullPath + "' does not evaluate as an integer");
            }

            // Integer division truncates toward zero: 8 with "3" gives 2, and -7 with "2" gives
            // -3. A zero argument throws DivideByZeroException.
            return parentValue / parameter;
        }

        /// <summary>
        /// Decimal multiplication adds the operands' scales, so parent 1.5 with "4" returns 6.0,
        /// which prints as "6.0".
        /// </summary>
        protected object MultiplyFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Multiply");

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for Multiply function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Multiply function on '" + parent.FullPath + "'");
            }

            if (!decimal.TryParse(parameters[0], out decimal parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Multiply function on '" + parent.FullPath + "' does not evaluate as a number");
            }

            return parentValue * parameter;
        }

        /// <summary>
        /// Takes no arguments, and any argument is rejected. Adding 1.0M keeps one decimal place,
        /// so a parent of 5 returns 6.0.
        /// </summary>
        protected object IncrementFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Increment");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Increment function on '" + parent.FullPath + "'");
            }

            return parentValue + 1.0M;
        }

        /// <summary>
        /// Mirrors IncrementFunc: no arguments, and 5 returns 4.0.
        /// </summary>
        protected object DecrementFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Decrement");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Decrement function on '" + parent.FullPath + "'");
            }

            return parentValue - 1.0M;
        }

        /// <summary>
        /// The remainder takes the sign of the parent: -7 with "3" gives -1, and 7.5 with "2" gives
        /// 1.5. An argument of "0" throws DivideByZeroException.
        /// </summary>
        protected object ModulusFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Modulus");

            if (parameters.Length < 1)
            {
                throw new QueryException("No parameters provided for Modulus function on '" + parent.FullPath + "'");
            }
            if (parameters.Length > 1)
            {
                throw new QueryException("Too many parameters provided for Modulus function on '" + parent.FullPath + "'");
            }

            if (!decimal.TryParse(parameters[0], out decimal parameter))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Modulus function on '" + parent.FullPath + "' does not evaluate as a number");
            }

            return parentValue % parameter;
        }

        /// <summary>
        /// Returns the parent's decimal as current-culture text and keeps its scale, so 2.50 gives
        /// "2.50". Its TextDescriptor return placeholder lets text members follow.
        /// </summary>
        protected object ToStringFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "ToString");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for ToString function on '" + parent.FullPath + "'");
            }

            return parentValue.ToString();
        }

        /// <summary>
        /// Rounds toward negative infinity: 1.5 gives 1 and -1.5 gives -2.
        /// </summary>
        protected object FloorFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Floor");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Floor function on '" + parent.FullPath + "'");
            }

            return Math.Floor(parentValue);
        }

        /// <summary>
        /// Rounds toward positive infinity: 1.2 gives 2 and -1.5 gives -1.
        /// </summary>
        protected object CeilingFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Ceiling");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Ceiling function on '" + parent.FullPath + "'");
            }

            return Math.Ceiling(parentValue);
        }

        /// <summary>
        /// Banker's rounding to the nearest integer: 2.5 gives 2, 3.5 gives 4 and 2.6 gives 3.
        /// </summary>
        protected object RoundFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsNumber(parent, "Round");

            if (parameters.Length > 0)
            {
                throw new QueryException("Too many parameters provided for Round function on '" + parent.FullPath + "'");
            }

            return Math.Round(parentValue);
        }

        /// <summary>
        /// Shared by every *Func. It rejects, in this order, a null parent, a parent that is not a
        /// NumericDescriptor, a parent whose object is null, and one whose text does not parse as a
        /// decimal. Each rejection throws a QueryException that names the function. The object read
        /// through GetObject is turned into text and parsed back in the same culture, so a stored
        /// 2.50 returns as 2.50.
        /// </summary>
        private static decimal GetParentValueAsNumber(IDescriptor parent, string functionName)
        {
            if (parent == null)
            {
                throw new QueryException("Parent is missing for function " + functionName);
            }
            var numericParent = parent as NumericDescriptor;
            if (!(parent is NumericDescriptor))
            {
                throw new QueryException("Parent '" + parent.FullPath + "' is not the correct type (numeric) for function " + functionName);
            }
            var parentValue = numericParent.GetObject();
            if (parentValue == null)
            {
                throw new QueryException("Parent '" + parent.FullPath + "' has no value for function " + functionName);
            }
            if (!decimal.TryParse(parentValue.ToString(), out decimal parentNumber))
            {
                throw new QueryException("Parent '" + parent.FullPath + "' does not evaluate to the correct type (numeric) for function " + functionName);
            }

            return parentNumber;
        }

        /// <summary>
        /// The name is matched case-insensitively. Each match builds a new FunctionDescriptor bound
        /// to this node, so nothing is shared between lookups. An unknown name returns false with a
        /// null descriptor.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // STRING METHODS FOR CONVERSION FROM NUMERIC TYPE
            switch (name.ToLower())
            {
                case "tostring":
                // ToLower and ToUpper resolve to the same ToString function, yielding the number
                // as text.
                case "tolower":
                case "toupper":
                    var toStringFunc = new FunctionDescriptor(this, new TextDescriptor(), ToStringFunc, new ParameterDefinition[0], "Parses current number to a string, allowing string operations and functions");
                    descriptor = toStringFunc;
                    return true;

                // NUMERIC METHODS

                case "add":
                    // The declared type is what ParameterTypesMatch in
                    // OverloadedFunctionDescriptor tests argument text against. AddFunc still
                    // parses the text itself.
                    var addParameters = new[] { new ParameterDefinition("value", typeof(decimal)) };
                    var addFunc = new FunctionDescriptor(this, new NumericDescriptor(), AddFunc, addParameters, "Adds the specified number to the current number and returns the result");
                    descriptor = addFunc;
                    return true;

                case "subtract":
                    var subtractParameters = new[] { new ParameterDefinition("value", typeof(decimal)) };
                    var subtractFunc = new FunctionDescriptor(this, new NumericDescriptor(), SubtractFunc, subtractParameters, "Subtracts the specified number from the current number and returns the result");
                    descriptor = subtractFunc;
                    return true;

                case "divide":
                    var divideParameters = new[] { new ParameterDefinition("value", typeof(decimal)) };
                    var divideFunc = new FunctionDescriptor(this, new NumericDescriptor(), DivideFunc, divideParameters, "Divides the current number by the specified number and returns the result");
                    descriptor = divideFunc;
                    return true;

                case "integerdivide":
                    // Declared as int to match the int.TryParse in IntegerDivideFunc, so decimal
                    // argument text does not fit.
                    var integerdivideParameters = new[] { new ParameterDefinition("value", typeof(int)) };
                    var integerdivideFunc = new FunctionDescriptor(this, new NumericDescriptor(), IntegerDivideFunc, integerdivideParameters, "Divides the current integer by the specified integer and returns an integer result");
                    descriptor = integerdivideFunc;
                    return true;

                case "multiply":
                    var multiplyParameters = new[] { new ParameterDefinition("value", typeof(decimal)) };
                    var multiplyFunc = new FunctionDescriptor(this, new NumericDescriptor(), MultiplyFunc, multiplyParameters, "Multiplies the current number by the specified number and returns the result");
                    descriptor = multiplyFunc;
                    return true;

                case "modulus":
                    var modulusParameters = new[] { new ParameterDefinition("value", typeof(decimal)) };
                    var modulusFunc = new FunctionDescriptor(this, new NumericDescriptor(), ModulusFunc, modulusParameters, "Returns the remainder after dividing the current number by the specified number");
                    descriptor = modulusFunc;
                    return true;

                case "increment":
                    // Argument-free functions declare an empty definition array, matching the
                    // zero-argument check in their *Func.
                    var incrementFunc = new FunctionDescriptor(this, new NumericDescriptor(), IncrementFunc, new ParameterDefinition[0], "Increments the current number by one");
                    descriptor = incrementFunc;
                    return true;

                case "decrement":
                    var decrementFunc = new FunctionDescriptor(this, new NumericDescriptor(), DecrementFunc, new ParameterDefinition[0], "Decrements the current number by one");
                    descriptor = decrementFunc;
                    return true;

                case "floor":
                    var floorFunc = new FunctionDescriptor(this, new NumericDescriptor(), FloorFunc, new ParameterDefinition[0], "Returns the largest integer less than or equal to the current decimal number");
                    descriptor = floorFunc;
                    return true;

                case "ceiling":
                    var ceilingFunc = new FunctionDescriptor(this, new NumericDescriptor(), CeilingFunc, new ParameterDefinition[0], "Returns the smallest integer greater than or equal to the current decimal number");
                    descriptor = ceilingFunc;
                    return true;

                case "round":
                    var roundFunc = new FunctionDescriptor(this, new NumericDescriptor(), RoundFunc, new ParameterDefinition[0], "Rounds the current decimal number to the nearest integer");
                    descriptor = roundFunc;
                    return true;

                default:
                    return false;
            }
        }

        public override bool HasMembers()
        {
            return true;
        }

        public override bool IsValueType()
        {
            return true;
        }

        /// <summary>
        /// The own value wins. Otherwise the parent's object is used, or null when there is no
        /// parent, so a placeholder node without a parent has no value.
        /// </summary>
        public override object GetValue()
        {
            if (_value != null)
            {
                return _value.Value;
            }

            return Parent?.GetObject();
        }

        /// <summary>
        /// Lists twelve names in display case. TryGetMember also accepts ToLower and ToUpper, which
        /// are not listed here.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            return new List<string> { "Add", "Subtract", "Divide", "IntegerDivide", "Multiply", "Modulus", "Increment", "Decrement", "Floor", "Ceiling", "Round", "ToString" };
        }

        /// <summary>
        /// Trims before parsing, so " 12.5 " coerces to 12.5. Null, empty or whitespace-only text
        /// returns false with a null descriptor.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (!string.IsNullOrWhiteSpace(value) && decimal.TryParse(value.Trim(), out decimal result))
            {
                descriptor = new NumericDescriptor(result);
                return true;
            }

            descriptor = null;
            return false;
        }

        /// <summary>
        /// Only another NumericDescriptor can supply a number. Any other descriptor, even one
        /// holding digit text, yields false.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out decimal value)
        {
            if (descriptor is NumericDescriptor numericDescriptor)
            {
                // The other node's value is read the same way as this node's, so a null value or
                // text that does not parse as decimal returns false.
                return numericDescriptor.TryGetValue(out value);
            }

            value = 0M;
            return false;
        }

        /// <summary>
        /// Reads through GetValue and text parsing, so a node without its own value compares by its
        /// parent's object.
        /// </summary>
        private bool TryGetValue(out decimal value)
        {
            value = 0M;

            var thisValue = GetValue();
            if (thisValue == null)
            {
                return false;
            }

            return decimal.TryParse(thisValue.ToString(), out value);
        }

        /// <summary>
        /// Both sides must yield a number or the result is false. Decimal equality ignores scale,
        /// so 2 equals 2.00.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            if (!TryGetValue(out var value))
            {
                return false;
            }

            return TryGetValue(other, out decimal otherValue) && value == otherValue;
        }

        /// <summary>
        /// When either side has no number, GreaterThan, LessThan and EqualTo are all false
        /// together. A false here therefore does not imply less-than-or-equal.
        /// </summary>
        public override bool GreaterThan(IDescriptor other)
        {
            if (!TryGetValue(out var value))
            {
                return false;
            }

            return TryGetValue(other, out decimal otherValue) && value > otherValue;
        }

        public override bool LessThan(IDescriptor other)
        {
            if (!TryGetValue(out var value))
            {
                return false;
            }

            return TryGetValue(other, out decimal otherValue) && value < otherValue;
        }
    }
}

/*
 * Wraps a boolean, or no value, as a descriptor that queries can compare and can call And, Or, Not
 * and ToString on. TryGetMember hands each function out as a FunctionDescriptor with this
 * descriptor as parent. When invoked, the function rereads the parent's value through
 * GetParentValueAsBoolean and checks its parameter count before computing. An instance with no
 * value takes its value from Parent and serves as the result type of those functions. Comparisons
 * order false before true.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class BooleanDescriptor : ObjectDescriptor
    {
        #region Private Fields

        /// <summary>
        /// Null when built with no argument; GetValue then defers to Parent.
        /// </summary>
        private readonly bool? _value;

        #endregion

        #region Constructors

        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// Holds a fixed value; TryCoerce returns this form.
        /// </summary>
        public BooleanDescriptor(bool value)
        {
            _value = value;
        }

        public BooleanDescriptor()
        {
            _value = null;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Throws a QueryException naming the function when the parent is missing, is not a
        /// BooleanDescriptor, has no value, or has text that does not parse as a boolean;
        /// bool.TryParse accepts "true" or "False" in any letter case.
        /// </summary>
        private bool GetParentValueAsBoolean(IDescriptor parent, string functionName)
        {
            if (parent == null)
                throw new QueryException("Parent is missing for function " + functionName);

            if (!(parent is BooleanDescriptor parentBool))
                throw new QueryException("Parent '" + parent.FullPath +
                                         "' is not the correct type (boolean) for function " + functionName);

            var parentValue = parentBool.GetObject();
            if (parentValue == null)
                throw new QueryException("Parent '" + parent.FullPath + "' has no value for function " + functionName);

            if (!bool.TryParse(parentValue.ToString(), out var parentBoolValue))
                throw new QueryException("Parent '" + parent.FullPath +
                                         "' does not evaluate to the correct type (boolean) for function " + functionName);

            return parentBoolValue;

        }
        #endregion
        #region Functions

        /// <summary>
        /// Needs exactly one parameter that parses as a boolean; e.g. parent true with "false"
        /// gives false.
        /// </summary>
        protected object AndFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsBoolean(parent,"And");

            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for And function on '" + parent.FullPath + "'");

            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for And function on '" + parent.FullPath + "'");

            if (!bool.TryParse(parameters[0], out var parameterValue))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for And" +
                                         " function on '" + parent.FullPath + "' does not evaluate as a boolean");
            }

            return parentValue && parameterValue;
        }

        /// <summary>
        /// Same checks as AndFunc; parent false with "true" gives true.
        /// </summary>
        protected object OrFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsBoolean(parent, "Or");

            if (parameters.Length < 1)
                throw new QueryException("No parameters provided for Or function on '" + parent.FullPath + "'");

            if (parameters.Length > 1)
                throw new QueryException("Too many parameters provided for Or function on '" + parent.FullPath + "'");

            if (!bool.TryParse(parameters[0], out var parameterValue))
            {
                throw new QueryException("The parameter '" + parameters[0] + "' for Or" +
                                         " function on '" + parent.FullPath + "' does not evaluate as a boolean");
            }

            return parentValue || parameterValue;
        }

        /// <summary>
        /// Takes no parameters. The parent is read and checked before the count, so a bad parent is
        /// reported first.
        /// </summary>
        protected object NotFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsBoolean(parent, "Not");
            
            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for Not function on '" + parent.FullPath + "'");
            
            return !parentValue;
        }

        protected object ToStringFunc(IDescriptor parent, string[] parameters)
        {
            var parentValue = GetParentValueAsBoolean(parent, "ToString");

            if (parameters.Length != 0)
                throw new QueryException("Too many parameters provided for ToString function on '" + parent.FullPath + "'");

            // Gives "True" or "False", the .NET spelling.
            return parentValue.ToString();
        }
        #endregion

        #region Overrides of ObjectDescriptor

        /// <summary>
        /// Each call builds a new FunctionDescriptor, and the fresh BooleanDescriptor or
        /// TextDescriptor with no value that is passed in describes the result type. Unknown names
        /// return false without consulting the base.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = default;
            switch (name.ToLower())
            {
                case "and":
                    var andParamDefs = new [] { new ParameterDefinition("value", typeof(bool), true) };
                    var andFuncdescriptor = new FunctionDescriptor(this, new BooleanDescriptor(), AndFunc, andParamDefs, "Returns logical AND of current boolean value with specified value");
                    descriptor = andFuncdescriptor;
                    return true;

                case "or":
                    var orParamDefs = new [] { new ParameterDefinition("value", typeof(bool), true) };
                    var orFuncdescriptor = new FunctionDescriptor(this, new BooleanDescriptor(), OrFunc, orParamDefs, "Returns logical OR of current boolean value with specified value");
                    descriptor = orFuncdescriptor;
                    return true;

                case "not":
                    var notFuncdescriptor = new FunctionDescriptor(this, new BooleanDescriptor(), NotFunc, new ParameterDefinition[] {}, "Negates current boolean value");
                    descriptor = notFuncdescriptor;
                    return true;

                case "tostring":
                    var toStringDescriptor = new FunctionDescriptor(this, new TextDescriptor(), ToStringFunc, new ParameterDefinition[] { }, "Parses current boolean to a string, allowing string operations and functions");
                    descriptor = toStringDescriptor;
                    return true;

            }
           
            return false;
        }

        /// <summary>
        /// Always reports members, since the four functions are available even without a value.
        /// </summary>
        public override bool HasMembers()
        {
            return true;
        }

        public override bool IsValueType() { return true; }

        public override object GetValue()
        {
            // A set value wins; otherwise Parent's object is used, or null when there is no
            // parent.
            return _value != null ? (object) _value.Value : Parent?.GetObject();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "And", "Or", "Not", "ToString" };
        }

        #endregion

        #region Overrides of ValueDescriptor

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            // Whitespace and any text other than a boolean, such as "yes" or "1", fail coercion.
            if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out var boolValue))
            {
                   descriptor = new BooleanDescriptor(boolValue);
                    return true;
            }

            descriptor = default;
            return false;
        }

        /// <summary>
        /// Accepts only a BooleanDescriptor; any other type makes every comparison false.
        /// </summary>
        private bool TryGetValue(IDescriptor descriptor, out bool value)
        {
            if( descriptor is BooleanDescriptor boolDescriptor)
            {
                // A boolean descriptor with no value or parent gives null here, which reads as no
                // value.
                value = false;
                var otherValue = boolDescriptor.GetValue();
                return otherValue != null && bool.TryParse(otherValue.ToString(), out value);
            }
            value = false;
            return false;
        }

        /// <summary>
        /// False when this descriptor has no value of its own or from Parent, or when its text does
        /// not parse.
        /// </summary>
        private bool TryGetValue(out bool value)
        {
            value = false;
            var localValue = GetValue();
            if (localValue == null)
                return false;
            return bool.TryParse(localValue.ToString(), out value);
        }

        public override bool EqualTo(IDescriptor other)
        {
            // Equality needs both sides to yield a boolean. If either side cannot, the result is
            // false, and the same holds for GreaterThan and LessThan.
            if (!TryGetValue(out var thisBool))
                return false;
       
            return TryGetValue(other, out var otherBool) && (thisBool == otherBool);
        }

        public override bool GreaterThan(IDescriptor other)
        {
            if (!TryGetValue(out var thisBool))
                return false;

            // Ordering puts false below true, so only true against false is greater.
            return TryGetValue(other, out var otherBool) && (thisBool && !otherBool);
        }

        public override bool LessThan(IDescriptor other)
        {
            if (!TryGetValue(out var thisBool))
                return false;

            // Only false against true is less, and equal values give false from both GreaterThan
            // and LessThan.
            return TryGetValue(other, out var otherBool) && (!thisBool && otherBool);
        }

        #endregion
    }
}

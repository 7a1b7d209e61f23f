/*
 * Turns a Variable into a typed descriptor. Expression variables go through the query expansion
 * engine, Numeric and date or time variables are parsed into typed descriptors, and the rest
 * become text. Expand keeps the keys of the variables it is currently expanding in a list that
 * every call on the instance shares. A key that is already in that list is swapped for the
 * variable it overrides, found through its namespace; if there is none, empty text is returned.
 * The key is added before GetValue runs and removed after it, so the list holds only the keys of
 * the chain now in progress.
 */
using System;
using System.Collections.Generic;
using ElementType = Continua.Common.Expressions.ElementType;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables
{
    public class VariableExpansionEngine : IVariableExpansionEngine
    {
        #region private fields

        private readonly QueryExpansionEngine _queryExpansionEngine;
        /// <summary>
        /// Keys of the variables whose expansion is under way. The list lives as long as the engine
        /// and carries state from one Expand call to the next.
        /// </summary>
        private readonly List<string> _expandedVariableKeys;
        /// <summary>
        /// When true, masked and Password variables come back as asterisks instead of their values.
        /// </summary>
        private readonly bool _returnMaskedStrings;
        /// <summary>
        /// When false, non-expression variables flagged with ExpandExpressions are also passed to
        /// the query expansion engine.
        /// </summary>
        private readonly bool _onlyExpandExpressionVariables;
        #endregion

        #region constructor
        /// <summary>
        /// With the defaults there is no masking, and only Expression variables are sent to the
        /// query engine.
        /// </summary>
        public VariableExpansionEngine(QueryExpansionEngine queryExpansionEngine, bool returnMaskedStrings = false, bool onlyExpandExpressionVariables = true)
        {
            _expandedVariableKeys = new List<string>();
            _queryExpansionEngine = queryExpansionEngine;
            _returnMaskedStrings = returnMaskedStrings;
            _onlyExpandExpressionVariables = onlyExpandExpressionVariables;
        }

        /// <summary>
        /// Expands the given <paramref name="variable"/>.
        /// </summary>
        public IDescriptor Expand(Variable variable, bool namespaceProvided = false)
        {
            if (variable == null)
            {
                return null;
            }

            var overriddenVariable = variable;
            // If a key is already in the chain, the namespace is asked for the variable this one
            // overrides, and the loop checks that one in turn. It stops at the first key not yet
            // in the chain. If namespaceProvided is true, or no overridden variable exists, the
            // cycle ends in empty text.
            while (_expandedVariableKeys.Contains(overriddenVariable.Key))
            {
                if (namespaceProvided || !overriddenVariable.Namespace.TryFindOverridden(overriddenVariable, out overriddenVariable))
                {
                    // Variable has already been expanded in this chain - return empty string.
                    return new TextDescriptor(string.Empty);
                }
            }
            // The key is recorded before evaluation, so any request for the same key during
            // GetValue is caught by the loop above.
            _expandedVariableKeys.Add(overriddenVariable.Key);

            var value = GetValue(overriddenVariable);

            // Removing the key afterwards lets the same variable be expanded again later, outside
            // this chain.
            _expandedVariableKeys.Remove(overriddenVariable.Key);

            return value;
        }

        private IDescriptor GetValue(Variable variable)
        {
            // Masking runs before type handling, so a masked or Password variable always returns
            // asterisks in this mode, whatever its type.
            if (_returnMaskedStrings)
            {
                // Either the MaskValue flag or the Password type is enough to mask the value.
                if (variable.MaskValue || variable.ElementType == ElementType.Password)
                {
                    return new TextDescriptor("**********");
                }
            }

            switch (variable.ElementType)
            {
                case ElementType.Expression:
                    // always expand expressions to be consistent with old code base
                    return _queryExpansionEngine.Expand(variable.Value);
                case ElementType.Numeric:
                    // decimal.TryParse uses the current culture. For example, "12" gives a
                    // NumericDescriptor of 12, while "abc" raises VariableTypeException.
                    if (decimal.TryParse(variable.Value, out var number))
                    {
                        return new NumericDescriptor(number);
                    }
                    throw new VariableTypeException($"The value \"{variable.Value}\" is not a valid number.");

                case ElementType.DateTime:
                    // The descriptor built from Constants.MinDateTimeLocal serves only to coerce
                    // the text. The "as" cast yields null if the coercion returned a different
                    // descriptor type.
                    if (new DateTimeDescriptor(Constants.MinDateTimeLocal, true).TryCoerce(variable.Value, out var dateTimeCoercion))
                    {
                        return dateTimeCoercion as DateTimeDescriptor;
                    }
                    throw new VariableTypeException($"The value \"{variable.Value}\" is not a valid date time.");
                case ElementType.Date:
                    if (new DateDescriptor(Constants.MinDateTimeLocal).TryCoerce(variable.Value, out var dateCoercion))
                    {
                        return dateCoercion as DateDescriptor;
                    }
                    throw new VariableTypeException($"The value \"{variable.Value}\" is not a valid date.");
                case ElementType.Time:
                    if (new TimeDescriptor(Constants.MinDateTimeLocal).TryCoerce(variable.Value, out var timeCoercion))
                    {
                        return timeCoercion as TimeDescriptor;
                    }
                    throw new VariableTypeException($"The value \"{variable.Value}\" is not a valid time.");
            }

            // Reached only by types without a case above; Expression and the date and number types have
            // already returned or thrown.
            if (!_onlyExpandExpressionVariables)
            {
                // for compatibility reasons we have to expand static variables with expanding expressions enabled
                if (variable.ExpandExpressions)
                {
                    // Only text-like types flagged with ExpandExpressions reach this point, and
                    // only when onlyExpandExpressionVariables is false.
                    return _queryExpansionEngine.Expand(variable.Value);
                }
            }

            // Fallback for every remaining case: the raw stored value as text.
            return new TextDescriptor(variable.Value);
        }
        #endregion
    }
}

/*
 * Evaluates a single condition expression. Evaluate expands the left text through the query
 * expansion engine and settles Exists and DoesNotExist at once. It sends the remaining operators
 * to one of three handlers: list membership, range, or single-value comparison. Each handler
 * expands the right text and calls TryCoerce, which parses plain text as a number, semantic
 * version, time, date or date-time and converts the sides until both hold the same descriptor
 * type. The comparison then runs through the string descriptor methods, which take the case
 * setting, or through the descriptor's own methods. Every path returns an EvaluationResult holding
 * the boolean outcome and explanatory text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Descriptors;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Descriptors;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Operator = Continua.Common.Expressions.Operator;

namespace Continua.Stepping.Expressions
{
    /// <summary>
    /// Evaluates one condition expression. It expands both sides, coerces them to a common
    /// descriptor type, applies the operator and returns the result together with a readable
    /// explanation.
    /// </summary>
    public class ExpressionEvaluator
    {
        /// <summary>
        /// The only dependency. Every expansion of left, right and bound texts goes through this
        /// engine, so the evaluator keeps no state of its own between calls.
        /// </summary>
        private readonly IQueryExpansionEngine _queryExpansionEngine;

        public ExpressionEvaluator(IQueryExpansionEngine queryExpansionEngine)
        {
            _queryExpansionEngine = queryExpansionEngine;
        }

        /// <summary>
        /// Shared by the right side, the Between bounds and the In list. Unlike the left side in
        /// Evaluate, it does not report whether expansion succeeded; it just returns the
        /// descriptor.
        /// </summary>
        private IDescriptor Expand(string text)
        {
            return _queryExpansionEngine.Expand(text, false);
        }

        #region Public Methods

        /// <summary>
        /// Exists and DoesNotExist depend only on whether the left side expands, so they return
        /// before any right side is expanded. All other operators reuse the descriptor from the
        /// left expansion.
        /// </summary>
        public EvaluationResult Evaluate(Expression expression)
        {
            // The descriptor from this call is passed on to every handler below whatever
            // leftExpands is. The handlers coerce it against the right side.
            bool leftExpands = _queryExpansionEngine.TryExpand(expression.Left, out IDescriptor descriptor, out string errorMessage);
            // Used as the last placeholder of both existence messages, so the text always matches
            // the boolean that was computed.
            string existsString = leftExpands ? "exists" : "does not exist";

            if (expression.Operator == Operator.DoesNotExist)
            {
                // The third argument is the expanded-values text, left empty because no right side
                // exists for these operators. The remaining arguments fill the {0}, {1} and {2}
                // placeholders in order.
                return EvaluationResult.Create(!leftExpands,
                    "The expression ['{0}' does not exist] evaluated {1}. '{0}' {2}.", string.Empty, expression.Left,
                    !leftExpands, existsString);
            }

            if (expression.Operator == Operator.Exists)
            {
                return EvaluationResult.Create(leftExpands,
                    "The expression ['{0}' exists] evaluated {1}. '{0}' {2}.", string.Empty, expression.Left, leftExpands,
                    existsString);
            }

            // This choice only reaches string-to-string comparisons. Typed descriptors use their
            // own comparison.
            StringComparison caseSensitivity = expression.CaseSensitiveComparison
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            // All four list operators share one handler because they differ only in equality
            // versus containment and in whether the result is negated at the end.
            if (expression.Operator == Operator.In || expression.Operator == Operator.NotIn ||
                expression.Operator == Operator.ContainsAnyOf || expression.Operator == Operator.DoesNotContainAnyOf)
            {
                return EvaluateIn(expression, descriptor, caseSensitivity);
            }

            // Called without the inclusive argument, so its default applies and values equal to a
            // bound count as between.
            if (expression.Operator == Operator.Between || expression.Operator == Operator.NotBetween)
            {
                return EvaluateBetween(expression, descriptor, caseSensitivity);
            }

            // Every other operator, including unknown values, ends here. The switch below returns
            // a false result for any operator it does not name.
            return EvaluateComparison(expression, descriptor, caseSensitivity);
        }

        /// <summary>
        /// Handles the single-value operators. The sides must coerce to one type first, otherwise
        /// the result is false with a type-mismatch message.
        /// </summary>
        private EvaluationResult EvaluateComparison(Expression expression, IDescriptor expandedLeft, StringComparison stringComparison)
        {
            // The right side is expanded only now, after the existence checks, so an Exists test
            // never depends on the right text.
            IDescriptor right = Expand(expression.Right);

            // On success both locals may now be different objects from the ones passed in.
            // Everything below, including the expanded-values message, uses the coerced
            // descriptors.
            if (!TryCoerce(ref expandedLeft, ref right))
            {
                string message = $"The expression ['{expression.Left}' {expression.Operator} '{expression.Right}'] could not be evaluated as '{expression.Left}' and '{expression.Right}' are different types.";

                // A hierarchical descriptor with a null value usually means the path was only
                // partly resolved, so the message adds a hint.
                if (expandedLeft is IHierarchicalDescriptor && expandedLeft.GetValue() == null)
                {
                    message += " Check that the left side of the expression is fully defined.";
                }

                if (right is IHierarchicalDescriptor && right.GetValue() == null)
                {
                    message += " Check that the right side of the expression is fully defined.";
                }

                // The expanded-values text is empty here because the sides could not be compared
                // at all.
                return EvaluationResult.Create(false, message, string.Empty);
            }

            // The as casts give null for any descriptor that is not a string descriptor. This
            // includes numbers, versions, dates and times produced by coercion.
            StringValueDescriptor expandedLeftString = expandedLeft as StringValueDescriptor;
            StringValueDescriptor expandedRightString = right as StringValueDescriptor;

            // Text comparison is used only when both sides are still plain strings after coercion,
            // meaning neither side parsed as a number, version, date or time.
            bool useStringComparison = expandedLeftString != null && expandedRightString != null;
            // The ordering and equality cases check this flag as well as the string flag, so a
            // pair of semantic versions always uses the descriptor's own comparison. The
            // text-matching operators further down check only the string flag.
            bool useSemanticVersionComparison =
                expandedLeft is SemanticVersionDescriptor && right is SemanticVersionDescriptor;

            switch (expression.Operator)
            {
                case Operator.Equals:
                {
                    // Example with case-insensitive comparison: left "Release" and right "release"
                    // both stay strings after coercion, so OrdinalIgnoreCase equality gives true.
                    // With CaseSensitiveComparison set, Ordinal gives false.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? expandedLeftString.EqualTo(expandedRightString, stringComparison)
                        : expandedLeft.EqualTo(right);

                    // The reverse text is shown in the expanded-values sentence when the result is
                    // false. For example, 3 and 4 give "'3' does not equal '4'.".
                    string operatorString = "equals";
                    string reverseOperatorString = "does not equal";

                    // The first sentence quotes the raw expression text, while the second shows
                    // the coerced descriptors. A user sees both what was written and what it
                    // expanded to.
                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.DoesNotEqual:
                {
                    // Built by negating the same calls Equals uses, so the two operators can never
                    // both be true for one pair of sides.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? !expandedLeftString.EqualTo(expandedRightString, stringComparison)
                        : !expandedLeft.EqualTo(right);

                    string operatorString = "does not equal";
                    string reverseOperatorString = "equals";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.GreaterThan:
                {
                    // After coercion, "10" and "9" become numbers, so this uses numeric order and
                    // gives true. Only two texts that both stay strings are ordered by ordinal
                    // comparison.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? expandedLeftString.GreaterThan(expandedRightString, stringComparison)
                        : expandedLeft.GreaterThan(right);

                    string operatorString = "is greater than";
                    string reverseOperatorString = "is not greater than";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.GreaterThanOrEqual:
                {
                    // The GreaterThan call on this side has no StringComparison argument, so only
                    // the equality part follows the case setting.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? expandedLeftString.EqualTo(expandedRightString, stringComparison) ||
                        expandedLeftString.GreaterThan(expandedRightString)
                        : expandedLeft.EqualTo(right) || expandedLeft.GreaterThan(right);

                    string operatorString = "is greater than or equal to";
                    string reverseOperatorString = "is less than";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.LessThan:
                {
                    // Mirrors GreaterThan. The typed branch relies on the descriptor's own
                    // LessThan, with no case setting involved.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? expandedLeftString.LessThan(expandedRightString, stringComparison)
                        : expandedLeft.LessThan(right);

                    string operatorString = "is less than";
                    string reverseOperatorString = "is not less than";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.LessThanOrEqual:
                {
                    // The LessThan call on this side has no StringComparison argument, so only the
                    // equality part follows the case setting.
                    bool evaluated = useStringComparison && !useSemanticVersionComparison
                        ? expandedLeftString.EqualTo(expandedRightString, stringComparison) ||
                        expandedLeftString.LessThan(expandedRightString)
                        : expandedLeft.EqualTo(right) || expandedLeft.LessThan(right);

                    string operatorString = "is less than or equal to";
                    string reverseOperatorString = "is greater than";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.StartsWith:
                {
                    // StartsWith, Contains, EndsWith and Matches do not check the semantic-version
                    // flag. Two versions therefore still use the descriptor's own method, since
                    // the string flag needs both sides to be string descriptors.
                    bool evaluated = useStringComparison
                        ? expandedLeftString.StartsWith(expandedRightString, stringComparison)
                        : expandedLeft.StartsWith(right);

                    string operatorString = "starts with";
                    string reverseOperatorString = "does not start with";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.DoesNotStartWith:
                {
                    bool evaluated = useStringComparison
                        ? !expandedLeftString.StartsWith(expandedRightString, stringComparison)
                        : !expandedLeft.StartsWith(right);

                    string operatorString = "does not start with";
                    string reverseOperatorString = "starts with";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.Contains:
                {
                    // Example: left "feature/login" and right "LOGIN" stay strings. With
                    // case-insensitive comparison Contains gives true, and with case-sensitive
                    // comparison it gives false.
                    bool evaluated = useStringComparison
                        ? expandedLeftString.Contains(expandedRightString, stringComparison)
                        : expandedLeft.Contains(right);

                    string operatorString = "contains";
                    string reverseOperatorString = "does not contain";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.DoesNotContain:
                {
                    bool evaluated = useStringComparison
                        ? !expandedLeftString.Contains(expandedRightString, stringComparison)
                        : !expandedLeft.Contains(right);

                    string operatorString = "does not contain";
                    string reverseOperatorString = "contains";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.EndsWith:
                {
                    bool evaluated = useStringComparison
                        ? expandedLeftString.EndsWith(expandedRightString, stringComparison)
                        : expandedLeft.EndsWith(right);

                    string operatorString = "ends with";
                    string reverseOperatorString = "does not end with";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.DoesNotEndWith:
                {
                    bool evaluated = useStringComparison
                        ? !expandedLeftString.EndsWith(expandedRightString, stringComparison)
                        : !expandedLeft.EndsWith(right);

                    string operatorString = "does not end with";
                    string reverseOperatorString = "ends with";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.Matches:
                {
                    // The right side is the pattern and the left side the subject. Both go through
                    // the same coercion as every other operator, so a numeric-looking pattern is
                    // converted before matching.
                    bool evaluated = useStringComparison
                        ? expandedLeftString.Matches(expandedRightString, stringComparison)
                        : expandedLeft.Matches(right);

                    string operatorString = "matches";
                    string reverseOperatorString = "does not match";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                case Operator.DoesNotMatch:
                {
                    bool evaluated = useStringComparison
                        ? !expandedLeftString.Matches(expandedRightString, stringComparison)
                        : !expandedLeft.Matches(right);

                    string operatorString = "does not match";
                    string reverseOperatorString = "matches";

                    string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
                    string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, right, operatorString, reverseOperatorString);

                    return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
                }
                default:
                    // Reached only by operators not listed above. Evaluate has already routed
                    // existence, list and range operators, so those never get here.
                    return EvaluationResult.Create(false, "The operator '{0}' is unknown.", string.Empty, expression.Operator);
            }
        }

        /// <summary>
        /// Right side is "lower,upper". With inclusive, a value equal to either bound counts as
        /// between. Example: 5 between "1,5" is true.
        /// </summary>
        private EvaluationResult EvaluateBetween(Expression expression, IDescriptor expandedLeft, StringComparison stringComparison, bool inclusive = true)
        {
            // Empty entries are removed, so "1,,5" still gives two values, while "1" or "1,2,3" is
            // rejected.
            string[] rightStrings = expression.Right.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Used in both the result sentence and the expanded-values sentence. The type-mismatch
            // message below prints the enum name instead.
            string operatorString = expression.Operator == Operator.Between ? "between" : "not between";

            if (rightStrings.Length != 2)
            {
                // The check counts values after empty entries are dropped. "5," yields one value
                // and is rejected here without expanding anything.
                return EvaluationResult.Create(false, "The expression ['{0}' {1} '{2}'] evaluated to false. '{2}' must contain exactly two values, separated by a comma.", string.Empty, expression.Left, operatorString, expression.Right);
            }

            // Trimming lets "1, 5" work. Each bound is expanded on its own, so a bound may itself
            // be a variable reference.
            IDescriptor expandedLowerBound = Expand(rightStrings[0].Trim());
            IDescriptor expandedUpperBound = Expand(rightStrings[1].Trim());

            // Left is passed by ref to both calls, so the second coercion works on the left as the
            // first one changed it.
            if (!TryCoerce(ref expandedLeft, ref expandedLowerBound) ||
                !TryCoerce(ref expandedLeft, ref expandedUpperBound))
            {
                // The left descriptor may already have been changed by the first call even when
                // the second call fails.
                return EvaluationResult.Create(false, "The expression ['{0}' {1} '{2}'] could not be evaluated as '{0}' and '{2}' are different types.", string.Empty, expression.Left, expression.Operator.ToString(), expression.Right);
            }

            // The string path needs all three descriptors to remain strings. If any bound parsed
            // as a typed value, the descriptor methods are used for the whole range.
            StringValueDescriptor expandedLeftString = expandedLeft as StringValueDescriptor;
            StringValueDescriptor expandedLowerBoundString = expandedLowerBound as StringValueDescriptor;
            StringValueDescriptor expandedUpperBoundString = expandedUpperBound as StringValueDescriptor;

            bool useStringComparison = expandedLeftString != null &&
                expandedLowerBoundString != null &&
                expandedUpperBoundString != null;

            // A strict test first. For example, 5 between "1,5" gives GreaterThan(1) true but
            // LessThan(5) false, so between is false at this point.
            bool between = useStringComparison
                ? expandedLeftString.GreaterThan(expandedLowerBoundString, stringComparison) &&
                expandedLeftString.LessThan(expandedUpperBoundString, stringComparison)
                : expandedLeft.GreaterThan(expandedLowerBound) &&
                expandedLeft.LessThan(expandedUpperBound);

            // A non-short-circuit & on two bools. The equality checks run only when the strict
            // range test failed.
            if (!between & inclusive)
            {
                // Continuing the example, EqualTo(5) is true for the upper bound, so between
                // becomes true. A value of 7 fails both the strict test and both equality checks.
                between = useStringComparison
                    ? expandedLeftString.EqualTo(expandedLowerBoundString, stringComparison) ||
                    expandedLeftString.EqualTo(expandedUpperBoundString, stringComparison)
                    : expandedLeft.EqualTo(expandedLowerBound) || expandedLeft.EqualTo(expandedUpperBound);
            }

            // NotBetween is the exact negation, so it also treats values equal to a bound as
            // between.
            bool evaluated = expression.Operator == Operator.Between
                ? between
                : !between;

            // These reverse texts read "was not between" or "was between", unlike the
            // present-tense operator texts used elsewhere.
            string reverseOperatorString = expression.Operator == Operator.Between
                ? "was not between"
                : "was between";

            string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
            // The overload with the raw right string is chosen by its argument types. Note that
            // the right text comes before the left descriptor in this call.
            string expandedValuesString = GetExpandedValuesString(evaluated, expression.Right, expandedLeft, operatorString, reverseOperatorString);

            return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
        }

        /// <summary>
        /// Handles In, NotIn, ContainsAny and DoesNotContainAny. The expanded right side is split
        /// on commas, with double quotes keeping commas inside one item, and each item is coerced
        /// against the left until the first match.
        /// </summary>
        private EvaluationResult EvaluateIn(Expression expression, IDescriptor expandedLeft, StringComparison stringComparison)
        {
            // The whole right side is expanded once before splitting. A variable holding "a,b,c"
            // therefore supplies three list items.
            IDescriptor expandedRight = Expand(expression.Right);

            // Splitting uses the expanded descriptor's text, so any typed right value is turned
            // back into text before its items are parsed one by one.
            IEnumerable<string> rightSideValues = expandedRight.ToString().SplitWithQuotes(new[] { ',' }, '"', StringSplitOptions.None, true);

            // Shared with the lambda below. It holds the result of the last coerced item only
            // until the switch further down overwrites it.
            bool evaluated = false;

            // Left is passed by ref and may be replaced while earlier items are checked, so later
            // items are compared with the already coerced left.
            string valueFound = rightSideValues.FirstOrDefault(x =>
            {
                // Each item is wrapped as a fresh string descriptor so TryCoerce can parse it as a
                // number, version, date or time to match the left side.
                IDescriptor rightSide = new StringValueDescriptor(x);
                if (TryCoerce(ref expandedLeft, ref rightSide))
                {
                    StringValueDescriptor expandedLeftString = expandedLeft as StringValueDescriptor;
                    StringValueDescriptor expandedRightString = rightSide as StringValueDescriptor;

                    bool useStringComparison = expandedLeftString != null && expandedRightString != null;

                    switch (expression.Operator)
                    {
                        case Operator.In:
                        case Operator.NotIn:
                            evaluated = useStringComparison
                                ? expandedLeftString.EqualTo(expandedRightString, stringComparison)
                                : expandedLeft.EqualTo(rightSide);
                            break;
                        case Operator.ContainsAnyOf:
                        case Operator.DoesNotContainAnyOf:
                            evaluated = useStringComparison
                                ? expandedLeftString.Contains(expandedRightString, stringComparison)
                                : expandedLeft.Contains(rightSide);
                            break;
                    }
                    // FirstOrDefault stops at the first item for which this returns true. Items
                    // after a match are never coerced or compared.
                    return evaluated;
                } 
                // An item that cannot be coerced to the left's type counts as no match. It is
                // skipped rather than ending the search.
                return false;
            });

            // FirstOrDefault returns the matching item text, or null when nothing matches.
            // Non-matching items are never recorded.
            bool valueIsListed = valueFound != null;
            var operatorString = String.Empty;
            var reverseOperatorString = String.Empty;

            switch (expression.Operator)
            {
                case Operator.In:
                    // The value left in evaluated by the lambda is replaced here. The final result
                    // depends only on whether some item matched.
                    evaluated = valueIsListed;
                    operatorString = "in";
                    reverseOperatorString = "was not found in";
                    break;
                case Operator.NotIn:
                    evaluated = !valueIsListed;
                    operatorString = "not in";
                    reverseOperatorString = "was found in";
                    break;
                // No reverse text is set here, so a false ContainsAny result shows an empty
                // operator in the expanded-values message.
                case Operator.ContainsAnyOf:
                    evaluated = valueIsListed;
                    operatorString = "contains any value in";
                    break;
                case Operator.DoesNotContainAnyOf:
                    evaluated = !valueIsListed;
                    operatorString = "does not contain any of the values in";
                    // This text is shown only when the result is false, which means an item
                    // matched, so valueFound names that item.
                    reverseOperatorString = $"contains the value '{valueFound}' in";
                    break;
            }

            string resultString = GetExpressionString(evaluated, expression.Left, expression.Right, operatorString);
            // The expanded-values sentence shows the coerced left and the whole expanded right,
            // not just the item that matched.
            string expandedValuesString = GetExpandedValuesString(evaluated, expandedLeft, expandedRight, operatorString, reverseOperatorString);

            return EvaluationResult.Create(evaluated, resultString, expandedValuesString);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Picks the reverse text when the result is false, so the sentence always states what
        /// actually held between the expanded values.
        /// </summary>
        private static string GetExpandedValuesString(bool evaluated, IDescriptor expandedLeft, IDescriptor expandedRight, string operatorString, string reverseOperatorString)
        {
            string finalOperatorString = evaluated
                ? operatorString
                : reverseOperatorString;

            return $"'{expandedLeft}' {finalOperatorString} '{expandedRight}'.";
        }

        /// <summary>
        /// The boolean is written with its default formatting, so the sentence ends in "True." or
        /// "False.".
        /// </summary>
        private static string GetExpressionString(bool evaluated, string left, string right, string operatorString)
        {
            return $"The expression ['{left}' {operatorString} '{right}'] evaluated to {evaluated}.";
        }

        /// <summary>
        /// Overload used by Between. It shows the raw right text because the two bounds are
        /// expanded separately.
        /// </summary>
        private static string GetExpandedValuesString(bool evaluated, string right, IDescriptor expandedLeft, string operatorString, string reverseOperatorString)
        {
            string finalOperatorString = evaluated
                ? operatorString
                : reverseOperatorString;

            // Unlike the other overload, the left value is printed without quotes around it.
            return $"{expandedLeft} {finalOperatorString} '{right}'.";
        }

        /// <summary>
        /// Parsing order matters: number, then strict semantic version, then time, then date, then
        /// general date-time, all in the current culture. For example "1.2" becomes a number, not a
        /// version.
        /// </summary>
        private bool TryParseTextAsDescriptor(string text, out IDescriptor matchingDescriptor)
        {
            // All parsing follows the current culture. The same text can become a number under one
            // culture and stay a string under another, for example when the decimal separator is a
            // comma.
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            matchingDescriptor = null;

            //try number
            if (decimal.TryParse(text, NumberStyles.Number, cultureInfo, out decimal decimalValue))
            {
                matchingDescriptor = new NumericDescriptor(decimalValue);
                return true;
            }

            //try sem ver
            if (SemanticVersionDescriptor.TryParseStrict(text, out SemanticVersionDescriptor semanticVersion))
            {
                matchingDescriptor = semanticVersion;
                return true;
            }

            //try datetime
            if (DateTime.TryParseExact(text, cultureInfo.DateTimeFormat.ShortTimePattern, cultureInfo, DateTimeStyles.None, out DateTime timeValue) ||
                DateTime.TryParseExact(text, cultureInfo.DateTimeFormat.LongTimePattern, cultureInfo, DateTimeStyles.None, out timeValue))
            {
                matchingDescriptor = new TimeDescriptor(timeValue);
                return true;
            }

            // Checked after times, so a text that matches a time pattern is never treated as a
            // date.
            if (DateTime.TryParseExact(text, cultureInfo.DateTimeFormat.ShortDatePattern, cultureInfo, DateTimeStyles.None, out DateTime dateValue) ||
                DateTime.TryParseExact(text, cultureInfo.DateTimeFormat.LongDatePattern, cultureInfo, DateTimeStyles.None, out dateValue))
            {
                matchingDescriptor = new DateDescriptor(dateValue);
                return true;
            }

            // True when the text parses with no current-date default and its date part equals the
            // date of Constants.MinDateTimeLocal. In that case the text held no date of its own.
            bool noDateTimeDefault = DateTime.TryParse(text, cultureInfo, DateTimeStyles.NoCurrentDateDefault, out DateTime _)
                ? (DateTime.TryParse(text, cultureInfo, DateTimeStyles.NoCurrentDateDefault, out DateTime datePortion) &&
                datePortion.Date == Constants.MinDateTimeLocal.Date)
                : false;

            // This general parse accepts forms the exact patterns rejected, such as a date with a
            // time.
            if (DateTime.TryParse(text, cultureInfo, DateTimeStyles.None, out DateTime dateTimeValue))
            {
                // A text without its own date gets today's date when parsed with None. When that
                // date differs from the minimum date, the text is treated as a time only.
                if (noDateTimeDefault && dateTimeValue.Date != Constants.MinDateTimeLocal.Date)
                {
                    // This is reached only when the text had no date of its own, so it is kept as
                    // a time and not as today's date-time.
                    matchingDescriptor = new TimeDescriptor(dateTimeValue);
                }
                else
                {
                    matchingDescriptor = new DateTimeDescriptor(dateTimeValue);
                }

                return true;
            }
            // The caller then keeps the original string descriptor, and the side is compared as
            // text.
            return false;
        }

        /// <summary>
        /// Makes both sides the same descriptor type. It may replace either side, which is why both
        /// are passed by ref. Returns false when no common type is found.
        /// </summary>
        private bool TryCoerce(ref IDescriptor left, ref IDescriptor right)
        {
            // These values are read before any replacement. The date and time narrowing below
            // tests them, not the replaced descriptors.
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();

            // Keeps the original text of each side. The later parses and coercions use this text
            // even after the descriptors have been replaced.
            string stringValue = leftValue as string ?? left.ToString();
            string rightStringValue = rightValue as string ?? right.ToString();

            // A function descriptor is turned into plain text of its value, so the checks below
            // see text and never a function.
            if (left is IFunctionDescriptor)
            {
                left = new TextDescriptor(stringValue);
            }

            if (right is IFunctionDescriptor)
            {
                right = new TextDescriptor(rightStringValue);
            }

            // Only string descriptors are parsed. A descriptor that already holds a number, date
            // or version keeps its type.
            if (left is StringValueDescriptor && TryParseTextAsDescriptor(stringValue, out IDescriptor convertedLeft))
            {
                left = convertedLeft;
            }

            if (right is StringValueDescriptor && TryParseTextAsDescriptor(rightStringValue, out IDescriptor convertedRight))
            {
                right = convertedRight;
            }

            // A date compared with a date-time is compared only on its date part, and a time
            // compared with a date-time is compared only on its time part.
            if (left is DateDescriptor && right is DateTimeDescriptor && rightValue is DateTime rightDateValue)
            {
                right = new DateDescriptor(rightDateValue);
            }
            else if (left is DateTimeDescriptor && right is DateDescriptor && leftValue is DateTime leftDateValue)
            {
                left = new DateDescriptor(leftDateValue);
            }

            // The same narrowing for times. A time compared with a date-time that already held a
            // DateTime is reduced to its time part.
            if (left is TimeDescriptor && right is DateTimeDescriptor && rightValue is DateTime rightTimeValue)
            {
                right = new TimeDescriptor(rightTimeValue);
            }
            else if (left is DateTimeDescriptor && right is TimeDescriptor && leftValue is DateTime leftTimeValue)
            {
                left = new TimeDescriptor(leftTimeValue);
            }

            //try semantic version again

            if (left is SemanticVersionDescriptor && right is NumericDescriptor)
            {
                if (SemanticVersionDescriptor.TryParseStrict(rightStringValue,
                    out SemanticVersionDescriptor rightSemanticVersion))
                {
                    right = rightSemanticVersion;
                }
            }
            else if (left is NumericDescriptor && right is SemanticVersionDescriptor)
            {
                if (SemanticVersionDescriptor.TryParseStrict(stringValue,
                    out SemanticVersionDescriptor leftSemanticVersion))
                {
                    left = leftSemanticVersion;
                }
            }

            // The check needs the exact same runtime type; a shared base class is not enough.
            if (left.GetType() == right.GetType())
            {
                return true;
            }

            // The right side is asked to coerce the left's text first. When that succeeds, the
            // left takes the right's type; otherwise the left is asked to coerce the right's text.
            if (right.TryCoerce(stringValue, out IDescriptor newRightDescriptor))
            {
                left = newRightDescriptor;
                return true;
            }

            // Tried only when the right side could not convert the left. Here the left side builds
            // a descriptor from the right's original text.
            if (left.TryCoerce(rightStringValue, out IDescriptor newLeftDescriptor))
            {
                right = newLeftDescriptor;
                return true;
            }


            // Returning false makes callers report a type mismatch rather than compare the sides.
            return false;
        }

        #endregion
    }
}

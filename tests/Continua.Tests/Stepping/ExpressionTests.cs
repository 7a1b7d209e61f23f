/*
 * Checks that a stage's TestExpression expands %name% references from a StageRunner with one
 * numeric Build variable, then compares both sides by their type under each operator.
 */
using Continua.Common.Expressions;
using Xunit;

namespace Continua.Tests.Stepping
{
    public class ExpressionTests
    {
        /// <summary>
        /// Each row is left, operator, right, case sensitivity and expected result. For example,
        /// abc equals ABC only when the comparison ignores case, 1.10.0 is greater than 1.9.0, and
        /// the quoted "b" in the In list still matches b.
        /// </summary>
        [Theory]
        [InlineData("%Ten%", Operator.GreaterThanOrEqual, "9", false, true)]
        [InlineData("%Ten%", Operator.LessThanOrEqual, "9", false, false)]
        [InlineData("abc", Operator.Equals, "ABC", false, true)]
        [InlineData("abc", Operator.Equals, "ABC", true, false)]
        [InlineData("abc", Operator.DoesNotEqual, "abd", false, true)]
        [InlineData("1.10.0", Operator.GreaterThan, "1.9.0", false, true)]
        [InlineData("2024-01-31", Operator.LessThan, "2024-02-01", false, true)]
        [InlineData("10", Operator.Equals, "ten", false, false)]
        [InlineData("b", Operator.In, "a,\"b\",c", false, true)]
        [InlineData("file.txt", Operator.ContainsAnyOf, ".cs,.TXT", false, true)]
        [InlineData("file.txt", Operator.DoesNotContainAnyOf, ".cs,.txt", false, false)]
        [InlineData("%Ten%", Operator.Between, "1,10", false, true)]
        [InlineData("11", Operator.NotBetween, "1,10", false, true)]
        [InlineData("abc", Operator.Matches, "^a.c$", false, true)]
        [InlineData("%Ten%", Operator.Exists, "", false, true)]
        [InlineData("%Missing%", Operator.DoesNotExist, "", false, true)]
        public void ConditionsCompareTheExpandedValuesByType(string left, Operator @operator, string right, bool caseSensitive, bool expected)
        {
            var stage = new StageRunner();
            // %Ten% expands to 10 as a number, so 10 >= 9 holds and 10 lies between 1 and 10.
            stage.Build.Add("Ten", "", "10", Continua.Common.Expressions.ElementType.Numeric);

            Assert.Equal(expected, stage.Context.TestExpression(left, @operator, right, caseSensitive));
        }
    }
}

/*
 * Names the comparison operators expressions use. RegexOperator gives its two members 14 and 15,
 * the positions Matches and DoesNotMatch take in Operator, so inserting or reordering Operator
 * members breaks that match.
 */
namespace Continua.Common.Expressions
{
    public enum Operator
    {
        Exists,
        DoesNotExist,
        Equals,
        DoesNotEqual,

        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,

        StartsWith,
        DoesNotStartWith,
        Contains,
        DoesNotContain,
        EndsWith,
        DoesNotEndWith,
        Matches,
        DoesNotMatch,

        In,
        NotIn,

        Between,
        NotBetween,

        ContainsAnyOf,
        DoesNotContainAnyOf
    }

    public enum RegexOperator
    {
        Matches = 14,
        DoesNotMatch = 15
    }
}

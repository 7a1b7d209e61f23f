using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// The different operators available for rules evaluated as a boolean (such as VisibilityRules)
    /// </summary>
    [Serializable]
    public enum PlugInRuleOperator
    {
        /// <summary>
        /// Members have no explicit values, so each takes its position as its number; add new
        /// operators at the end.
        /// </summary>
        EqualTo,
        NotEqualTo,
        In,
        Contains,
        StartsWith,
        EndsWith,
        DoesNotStartWith,
        DoesNotEndWith,
        MatchesRegEx,
        DoesNotMatchRegEx,
        NotIn,
        DoesNotContain,
        ContainsOneOf,

        // Other names callers give these operators; each is evaluated as the operator it is set to.
        Equals = EqualTo,
        Equal = EqualTo,
        EQUALS = EqualTo,
        IsEqual = EqualTo,
        IsEqualTo = EqualTo,
        WhenEqual = EqualTo,
        Is = EqualTo,
        NotEquals = NotEqualTo,
        NotEqual = NotEqualTo,
        ContainsInList = In,
        ContainedInList = In,
        Has = Contains,
        ContainsAny = Contains,
        ContainsWithin = Contains,
        WhenContains = Contains,
        For = Contains,
        Matches = MatchesRegEx,
        MatchesRegex = MatchesRegEx,
        MatchesRegularExpression = MatchesRegEx,
        RegularExpression = MatchesRegEx,
        IsMatch = MatchesRegEx,
        IsNotMatch = DoesNotMatchRegEx,
        IsNotMatchForRegex = DoesNotMatchRegEx,
        NOT_MATCHES = DoesNotMatchRegEx,
        AnyOf = ContainsOneOf
    }
}

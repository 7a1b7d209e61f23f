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
        ContainsOneOf
    }
}

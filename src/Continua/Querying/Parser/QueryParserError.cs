/*
 * Lists the errors a query parser can report. Each Expected value names the token or tokens
 * required at that point, and each Unknown value names a lookup that found no match.
 */
namespace Continua.Querying.Parser
{
    public enum QueryParserError
    {
        ExpectedPercent,
        ExpectedClosingPercent,
        ExpectedText,
        ExpectedPeriod,
        ExpectedPeriodOrPercent,
        UnknownNamespace,
        UnknownVariableName,
        ExpectedPeriodOrDollar,
        ExpectedOpenBrackets,
        /// <summary>
        /// Names joined with Or list every token allowed at that point, so one value covers several
        /// alternatives.
        /// </summary>
        ExpectedOpenBracketOrOpenParenthesisOrPeriodOrDollar,
        ExpectedTextOrPercentOrQuoteOrComma,
        ExpectedQuoteOrPercent,
        ExpectedQuote,
        ExpectedOpenParenthesis,
        ExpectedDollar,
        ExpectedClosingDollar,
        ExpectedCloseBracket,
        ExpectedCloseParenthesis,
        ExpectedCloseParenthesisOrComma,
        ExpectedFunction,
        ExpectedCollection,
        UnknownObjectName,
        UnknownCollectionIndex,
        UnknownCollection,
        UnknownFunction
    }
}

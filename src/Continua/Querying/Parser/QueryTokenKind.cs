/*
 * Lists the kinds of token a query is split into: text, single punctuation marks, whitespace, line
 * ends and end of input.
 */
namespace Continua.Querying.Parser
{
    public enum QueryTokenKind
    {
        Other,
        Text,
        Percent,
        Dollar,
        ForwardSlash,
        BackSlash,
        OpenBracket,
        CloseBracket,
        OpenParenthesis,
        CloseParenthesis,
        Quote,
        Period,
        Comma,
        WhiteSpace,
        EOL,
        EOF
    }
}

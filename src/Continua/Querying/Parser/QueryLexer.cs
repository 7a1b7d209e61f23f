/*
 * Turns query text into tokens one Next call at a time, reading from the base lexer's TextReader.
 * Each punctuation character maps to its own token kind, blank runs collapse into one WhiteSpace
 * token, line breaks become EOL, runs of letters, digits, hyphens and underscores become one Text
 * token, and anything else becomes Other.
 */
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
    public class QueryLexer : BaseLexer<QueryTokenKind> 
    {
        public QueryLexer(string text) : base(text)
        {
        }

        public QueryLexer(ITextReader textReader) : base(textReader)
        {
        }
        

        public override IToken<QueryTokenKind> Next()
        {
            // End of input and an embedded null character both end the token stream with EOF.
            if(TextReader.IsAtEnd())
                return CreateToken(QueryTokenKind.EOF, false, "");

            char c = TextReader.Read();
            if (c == '\0')
            {
                return CreateToken(QueryTokenKind.EOF, false, "");
            }

            switch (c)
            {
                case '%':
                    return CreateToken(QueryTokenKind.Percent, false, "");
                case '$':
                    return CreateToken(QueryTokenKind.Dollar, false, "");
                case '[':
                    return CreateToken(QueryTokenKind.OpenBracket, false, "");
                case ']':
                    return CreateToken(QueryTokenKind.CloseBracket, false, "");
                case '.':
                    return CreateToken(QueryTokenKind.Period, false, "");
                case ',':
                    return CreateToken(QueryTokenKind.Comma, false, "");
                case '(':
                    return CreateToken(QueryTokenKind.OpenParenthesis, false, "");
                case ')':
                    return CreateToken(QueryTokenKind.CloseParenthesis, false, "");
                case '"':
                    return CreateToken(QueryTokenKind.Quote, false, "");
                case '\\':
                    return CreateToken(QueryTokenKind.BackSlash, false, "");
                // A space or tab starts a whitespace run; ConsumeWhiteSpace loops on
                // char.IsWhiteSpace, so a line break right after a blank is swallowed into the
                // same WhiteSpace token instead of producing EOL.
                case ' ':
                    return ConsumeWhiteSpace();
                case '\t':
                    return ConsumeWhiteSpace();
                case '\n':
                    return ConsumeCrlf((c));
                case '\r':
                    return ConsumeCrlf((c));
                default:
                    // Only a letter, digit, hyphen or underscore can start a Text token, so input
                    // such as ab-1.c lexes as Text, Period, Text.
                    if (char.IsLetterOrDigit(c) || CharInSet(c, '-', '_'))
                    {
                        return ConsumeText(c);
                    }

                    return CreateToken(QueryTokenKind.Other, false, "");
            }
        }

        private IToken<QueryTokenKind> ConsumeWhiteSpace()
        {
            while (char.IsWhiteSpace(TextReader.Peek()))
            {
                TextReader.Read();
            }


            return CreateToken(QueryTokenKind.WhiteSpace, false, "");
        }

        private IToken<QueryTokenKind> ConsumeCrlf(char c)
        {
            // A carriage return followed by a line feed is consumed as one EOL token; a lone
            // carriage return or line feed also yields a single EOL.
            if (c == '\r' && TextReader.Peek() == '\n')
                TextReader.Read();
            return CreateToken(QueryTokenKind.EOL, true, "");
        }

        private IToken<QueryTokenKind> ConsumeText(char ch)
        {
            char c = TextReader.Peek();

            while(!CharInSet(c, '\0', '\t', ' ', '$', 
                '%') && (char.IsLetterOrDigit(c) || 
                         CharInSet(c, '-', '_')))
            {
                TextReader.Read();
                c = TextReader.Peek();
            }

            return CreateToken(QueryTokenKind.Text, false, "");
        }
    }
}

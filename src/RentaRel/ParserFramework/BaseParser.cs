using System.Collections.Generic;
using System.Linq;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// Base of a recursive descent parser. Parse sets up the lexer and hands over to DoParse, which
    /// moves through the tokens with AdvanceToNext; CurrentToken is null until the first advance.
    /// </summary>
    public abstract class BaseParser<TTokenKind, TASTNodeType, TErrorType>
    {
        protected BaseLexer<TTokenKind> Lexer { get; private set; }
        protected IParseData<TASTNodeType, TErrorType> ParseData { get; private set; }
        protected IToken<TTokenKind> CurrentToken { get; private set; }
        protected IToken<TTokenKind> PrevToken { get; private set; }

        public ParseData<TASTNodeType, TErrorType> Parse(string text)
        {
            return Parse(new Reader(text));
        }

        public ParseData<TASTNodeType, TErrorType> Parse(ITextReader source)
        {
            var parseData = new ParseData<TASTNodeType, TErrorType>();
            Lexer = CreateLexer(source);
            ParseData = parseData;
            CurrentToken = null;
            PrevToken = null;
            try
            {
                DoParse(parseData);
            }
            finally
            {
                Lexer = null;
                ParseData = null;
                CurrentToken = null;
                PrevToken = null;
            }
            return parseData;
        }

        protected abstract BaseLexer<TTokenKind> CreateLexer(ITextReader source);

        protected abstract void DoParse(IParseData<TASTNodeType, TErrorType> parseData);

        protected abstract string GetErrorString(TErrorType errorType, string currentTokenValue = "");

        protected void AdvanceToNext()
        {
            PrevToken = CurrentToken;
            CurrentToken = Lexer.Next();
        }

        /// <summary>
        /// Advances until the current token is one of tokenKinds or the end of the text (the only
        /// token without text).
        /// </summary>
        protected void AdvanceToNext(IEnumerable<TTokenKind> tokenKinds)
        {
            var kinds = tokenKinds.ToList();
            while (CurrentToken.Value.Length > 0 && !kinds.Any(CurrentToken.IsKind))
            {
                AdvanceToNext();
            }
        }

        /// <summary>
        /// Consumes the current token only if it is of tokenKind.
        /// </summary>
        protected bool AdvanceToNextIf(TTokenKind tokenKind)
        {
            if (CurrentToken == null || !CurrentToken.IsKind(tokenKind))
            {
                return false;
            }
            AdvanceToNext();
            return true;
        }
    }
}

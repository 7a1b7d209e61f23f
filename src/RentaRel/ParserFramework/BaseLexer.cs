using System;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// Base of a lexer: Next reads one token from TextReader and returns it through CreateToken. Tokens
    /// follow each other without gaps, so a token starts where the previous one ended.
    /// </summary>
    public abstract class BaseLexer<TTokenKind>
    {
        private TextPosition _tokenStart;
        private int _line;

        protected BaseLexer(string text) : this(new Reader(text))
        {
        }

        protected BaseLexer(ITextReader textReader)
        {
            TextReader = textReader;
            _tokenStart = TextPosition;
        }

        protected ITextReader TextReader { get; }

        /// <summary>
        /// The position after the last token read.
        /// </summary>
        public TextPosition TextPosition => new TextPosition(Math.Max(0, TextReader.Offset), _line);

        public abstract IToken<TTokenKind> Next();

        /// <summary>
        /// Returns the next token without consuming it.
        /// </summary>
        public IToken<TTokenKind> PeekNext()
        {
            var tokenStart = _tokenStart;
            var line = _line;
            TextReader.Push();
            try
            {
                return Next();
            }
            finally
            {
                TextReader.Pop();
                _tokenStart = tokenStart;
                _line = line;
            }
        }

        /// <summary>
        /// Source text, cut to what the text holds.
        /// </summary>
        public string SubString(int offset, int length)
        {
            offset = Math.Max(0, Math.Min(offset, TextReader.Length));
            length = Math.Max(0, Math.Min(length, TextReader.Length - offset));
            return TextReader.SubString(offset, length);
        }

        /// <summary>
        /// Makes a token of the text read since the previous token; isNewLine counts a line end.
        /// </summary>
        protected IToken<TTokenKind> CreateToken(TTokenKind tokenKind, bool isNewLine, string name)
        {
            var start = _tokenStart;
            var end = TextPosition;
            var token = new Token<TTokenKind>(tokenKind, SubString(start.Offset, end.Offset - start.Offset), name, start, end);
            if (isNewLine)
            {
                _line++;
            }
            _tokenStart = TextPosition;
            return token;
        }

        protected static bool CharInSet(char c, params char[] set)
        {
            return Array.IndexOf(set, c) >= 0;
        }
    }
}

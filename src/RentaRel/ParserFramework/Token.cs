using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    public class Token<TTokenKind> : IToken<TTokenKind>
    {
        public Token(TTokenKind tokenKind, string value, string name, TextPosition startPosition, TextPosition endPosition)
        {
            TokenKind = tokenKind;
            Value = value;
            Name = name;
            // A null end position makes the token's range empty at its start.
            TextPositionRange = new TextPositionRange(startPosition, endPosition);
        }

        public TTokenKind TokenKind { get; }
        public string Value { get; }
        public string Name { get; }
        public ITextPositionRange TextPositionRange { get; }
        public TextPosition StartPosition => TextPositionRange.StartPosition;
        public TextPosition EndPosition => TextPositionRange.EndPosition;

        public bool IsKind(TTokenKind kind)
        {
            // == is not available on an unconstrained type parameter, so the default comparer is
            // used; it also handles null kinds.
            return EqualityComparer<TTokenKind>.Default.Equals(TokenKind, kind);
        }

        /// <summary>
        /// Gives Value, not Name.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }
}

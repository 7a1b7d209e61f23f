namespace RentaRel.ParserFramework
{
    public interface IToken<TTokenKind>
    {
        TTokenKind TokenKind { get; }
        /// <summary>
        /// The source text of the token; empty for EOF.
        /// </summary>
        string Value { get; }
        string Name { get; }
        ITextPositionRange TextPositionRange { get; }
        TextPosition StartPosition { get; }
        TextPosition EndPosition { get; }
        bool IsKind(TTokenKind kind);
    }
}

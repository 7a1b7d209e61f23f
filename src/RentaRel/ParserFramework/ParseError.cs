namespace RentaRel.ParserFramework
{
    public class ParseError<TErrorType>
    {
        public ParseError(string description, TextPosition startPosition, TextPosition endPosition, TErrorType errorType)
        {
            Description = description;
            TextPositionRange = new TextPositionRange(startPosition, endPosition);
            ErrorType = errorType;
        }

        public string Description { get; }
        public ITextPositionRange TextPositionRange { get; }
        public TErrorType ErrorType { get; }

        /// <summary>
        /// Gives only the description; the position is in TextPositionRange.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
    }
}

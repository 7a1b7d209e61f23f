namespace RentaRel.ParserFramework
{
    public class TextPositionRange : ITextPositionRange
    {
        public TextPositionRange()
        {
        }

        public TextPositionRange(TextPosition startPosition, TextPosition endPosition = null)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public TextPosition StartPosition { get; set; }
        public TextPosition EndPosition { get; set; }

        /// <summary>
        /// An unset start counts as offset 0.
        /// </summary>
        public int StartOffset => StartPosition?.Offset ?? 0;

        // An unset end means the range is still empty.
        public int EndOffset => EndPosition?.Offset ?? StartOffset;

        public object Clone()
        {
            // Shallow: the clone shares the same TextPosition objects, and only reassigning its
            // ends is independent.
            return new TextPositionRange(StartPosition, EndPosition);
        }
    }
}

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// An offset into the parsed text and the line it is on (both zero based).
    /// </summary>
    public class TextPosition
    {
        public TextPosition(int offset, int line)
        {
            Offset = offset;
            Line = line;
        }

        public int Offset { get; }
        public int Line { get; }

        public override string ToString()
        {
            return $"{Line}:{Offset}";
        }
    }
}

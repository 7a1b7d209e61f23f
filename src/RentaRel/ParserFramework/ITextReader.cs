namespace RentaRel.ParserFramework
{
    /// <summary>
    /// The character cursor a lexer reads from (see <see cref="Reader"/>).
    /// </summary>
    public interface ITextReader
    {
        int Offset { get; set; }
        int Length { get; }
        char Read();
        char Peek();
        bool IsAtEnd();
        string SubString(int offset, int length);
        void Push();
        bool Pop();
    }
}

using System;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// A span of the parsed text; the end is the offset just after its last character.
    /// </summary>
    public interface ITextPositionRange : ICloneable
    {
        TextPosition StartPosition { get; set; }
        TextPosition EndPosition { get; set; }
        int StartOffset { get; }
        int EndOffset { get; }
    }
}

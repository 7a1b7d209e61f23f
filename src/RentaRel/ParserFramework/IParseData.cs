using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// The result of one parse: the tree, the range it covers and the errors met.
    /// </summary>
    public interface IParseData<TASTNodeType, TErrorType>
    {
        ASTNodeBase<TASTNodeType> AST { get; set; }
        ITextPositionRange Range { get; set; }
        IList<ParseError<TErrorType>> Errors { get; }
        bool HasErrors();
    }
}

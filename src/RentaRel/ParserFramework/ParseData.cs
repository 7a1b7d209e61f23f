/*
 * The plain IParseData. The errors list is created once and is never replaced, so HasErrors turns
 * true as soon as any error is added.
 */
using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    public class ParseData<TASTNodeType, TErrorType> : IParseData<TASTNodeType, TErrorType>
    {
        public ASTNodeBase<TASTNodeType> AST { get; set; }
        public ITextPositionRange Range { get; set; }
        public IList<ParseError<TErrorType>> Errors { get; } = new List<ParseError<TErrorType>>();

        public bool HasErrors()
        {
            return Errors.Count > 0;
        }
    }
}

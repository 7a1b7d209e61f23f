/*
 * Registers copying of Left, Operator and Right in both directions between Expression and
 * ExpressionDTO. CaseSensitiveComparison is not copied, so an Expression rebuilt from a DTO keeps
 * whatever value that flag already had.
 */
namespace Continua.Shared.Expressions
{
    public static class ExpressionDTOMappings
    {
        public static void Configure()
        {
            Mapping<Expression, Continua.Common.Expressions.DataTransferObjects.ExpressionDTO>.Configure((e, dto) =>
            {
                dto.Left = e.Left;
                dto.Operator = e.Operator;
                dto.Right = e.Right;
            });
            Mapping<Continua.Common.Expressions.DataTransferObjects.ExpressionDTO, Expression>.Configure((dto, e) =>
            {
                e.Left = dto.Left;
                e.Operator = dto.Operator;
                e.Right = dto.Right;
            });
        }
    }
}

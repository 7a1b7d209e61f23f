/*
 * Maps one validation rule of a variable prompt, made of a message, an expression and an operator,
 * to builds_variablepromptvalidationexpression with a GUID id.
 */
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="VariablePromptValidationExpression"/> domain object.
    /// </summary>
    internal class VariablePromptValidationExpressionMap : ClassMap<VariablePromptValidationExpression>
    {
        public VariablePromptValidationExpressionMap()
        {
            Table(TableNames.EscapeTableName("builds_variablepromptvalidationexpression"));
            Cache.ReadWrite().IncludeNonLazy();

            Id(x => x.Id).GeneratedBy.GuidComb();

            // variablepromptid is the key column that VariablePromptMap's inverse collection
            // relies on. Not.Nullable means an expression cannot be saved without its prompt, and
            // Cascade.None leaves the prompt itself unsaved.
            References(x => x.VariablePrompt).Column("variablepromptid").Not.Nullable().Cascade.None();
            Map(x => x.Message).Not.Nullable();
            Map(x => x.Expression).Not.Nullable();
            Map(x => x.Operator).Not.Nullable();            
        }
    }
}

/*
 * Maps VariablePrompt, which ties one variable to prompt settings. These cover prompt type,
 * display order, required and read-only flags, and option lists held as strings. Its validation
 * expressions live in a child table whose foreign key each expression row manages itself.
 */
using Continua.Shared.Constants.Database;
using Continua.Shared.Variables;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// NHibernate mapping for the <see cref="VariablePrompt"/> domain object.
    /// </summary>
    internal class VariablePromptMap : ClassMap<VariablePrompt>
    {
        public VariablePromptMap()
        {
            Table(TableNames.EscapeTableName("builds_variableprompt"));
            Cache.ReadWrite().IncludeNonLazy();

            Id(x => x.Id).GeneratedBy.GuidComb();
            
            // Cascade.None means the variable is only pointed to; it is never saved or deleted
            // through its prompt.
            References(x => x.Variable).Column("VariableId").Not.Nullable().Cascade.None();            
            Map(x => x.PromptType).Not.Nullable();
            // Option values and their display labels are stored in separate columns, ValueOptions
            // and ValueDisplayOptions, and either may be null.
            Map(x => x.OptionListValuesString).Column("ValueOptions").Nullable();
            Map(x => x.OptionListLabelsString).Column("ValueDisplayOptions").Nullable();
            Map(x => x.DisplayOrder).Not.Nullable();
            Map(x => x.Required).Not.Nullable();
            Map(x => x.ExpandExpressionsInOptions).Not.Nullable();
            Map(x => x.ReadOnly).Not.Nullable();
            Map(x => x.ReadOnlyOnPromotion).Not.Nullable();

            // Inverse leaves variablepromptid to each expression's own VariablePrompt reference,
            // so that reference must be set before saving. Expressions removed from this
            // collection are deleted.
            HasMany(x => x.ValidationExpressions).Table("builds_variablepromptvalidationexpression").KeyColumn("variablepromptid").Not.KeyNullable().Inverse().Cascade.AllDeleteOrphan();            
        }
    }
}

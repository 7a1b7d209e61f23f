/*
 * Fluent NHibernate mappings for the variable namespace and variable tables. The two maps link
 * through the VariableNamespaceId column: the namespace's collection reads it, and each variable's
 * reference writes it.
 */
using Continua.Shared.Variables;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps variable namespaces and their variables. A namespace owns its variables; each variable
    /// writes its namespace id, and its value is stored as held (encrypted when secure or masked).
    /// </summary>
    internal class VariableNamespaceMap : ClassMap<VariableNamespace>
    {
        public VariableNamespaceMap()
        {
            Table(Database.TableNames.EscapeTableName("core_variablenamespace"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Name).Length(128).Not.Nullable();
            // Deleting or saving a namespace does nothing to its parent, because the parent
            // reference does not cascade.
            References(x => x.Parent).Column("ParentNamespaceId").Nullable().Cascade.None();
            // Inverse means the collection never writes the key column, so a variable's Namespace
            // must be set before saving. AllDeleteOrphan deletes any variable removed from this
            // collection.
            HasMany(x => x.Variables).KeyColumn("VariableNamespaceId").Inverse().Cascade.AllDeleteOrphan();
        }
    }

    internal class VariableMap : ClassMap<Variable>
    {
        public VariableMap()
        {
            Table(Database.TableNames.EscapeTableName("core_variable"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Name).Length(128).Not.Nullable();
            // The column allows 10485760 characters, which is 10 × 1024 × 1024.
            Map(x => x.EncryptedValue).Column("Value").Length(10485760).Not.Nullable();
            Map(x => x.ElementType).Not.Nullable();
            Map(x => x.AvailableAsEnvironmentVariable).Column("Environment").Not.Nullable();
            Map(x => x.Description).Length(256);
            Map(x => x.MaskValue).Not.Nullable();
            Map(x => x.ExpandExpressions).Not.Nullable();
            References(x => x.Namespace).Column("VariableNamespaceId").Not.Nullable().Cascade.None();
        }
    }
}

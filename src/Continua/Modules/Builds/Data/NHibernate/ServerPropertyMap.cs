/*
 * Fluent NHibernate mapping that stores ServerProperty objects in one table, with a generated key,
 * renamed columns, fixed nullability and lengths, and a composite unique key on namespace and
 * name.
 */
using Continua.Properties;
using Continua.Shared.Constants;
using FluentNHibernate.Mapping;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps the server properties (core_serverproperty), one per namespace and name, as the agent
    /// properties are mapped.
    /// </summary>
    internal class ServerPropertyMap : ClassMap<ServerProperty>
    {
        public ServerPropertyMap()
        {
            Table(Database.TableNames.EscapeTableName("core_serverproperty"));
            // GuidComb has NHibernate create the Guid key itself before the insert, with
            // time-ordered bytes so that new rows land close together in the index.
            Id(x => x.Id).GeneratedBy.GuidComb();
            // Namespace and Name share the unique key name SPNsName, so together they form one
            // composite constraint; renaming the key on either line would turn it into two
            // separate single-column keys.
            Map(x => x.Namespace).Not.Nullable().UniqueKey("SPNsName").Length(Constants.VariableDescriptor.MAX_NAMESPACE_LENGTH);
            Map(x => x.Name).Not.Nullable().UniqueKey("SPNsName").Length(Constants.VariableDescriptor.MAX_NAME_LENGTH);
            Map(x => x.Value).Not.Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            // The property and column names differ: DefaultOrCollectedValue is read from and
            // written to CollectedValue, and unlike Value it may be null.
            Map(x => x.DefaultOrCollectedValue).Column("CollectedValue").Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            // IsUserCreated is kept in the IsUserSupplied column.
            Map(x => x.IsUserCreated).Column("IsUserSupplied").Not.Nullable();
            Map(x => x.ReadOnly).Column("ReadOnly").Not.Nullable();
            // No nullability or length is set here, so Fluent NHibernate's conventions decide
            // them.
            Map(x => x.ElementType);
            Map(x => x.Description).Nullable().Length(Constants.VariableDescriptor.MAX_DESCRIPTION_LENGTH);
            Map(x => x.CollectorId).Nullable();
        }
    }
}

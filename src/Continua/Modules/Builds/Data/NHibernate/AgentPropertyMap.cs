using Continua.Modules.Builds.Agents;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;

using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps agent properties. Agent, Namespace and Name together form the unique key "AToP", so one name
    /// may repeat across namespaces and agents. The agent is part of this key.
    /// </summary>
    internal class AgentPropertyMap : ClassMap<AgentProperty>
    {
        public AgentPropertyMap()
        {
            Cache.ReadWrite().IncludeAll();
            Table(Database.TableNames.EscapeTableName("builds_agentproperty"));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.AgentId).Not.Nullable().UniqueKey("AToP");
            Map(x => x.Namespace).Not.Nullable().UniqueKey("AToP").Length(Constants.VariableDescriptor.MAX_NAMESPACE_LENGTH);
            Map(x => x.Name).Not.Nullable().UniqueKey("AToP").Length(Constants.VariableDescriptor.MAX_NAME_LENGTH);
            Map(x => x.Value).Not.Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            // The property name differs from the column name; the Column call keeps the existing
            // schema names.
            Map(x => x.DefaultOrCollectedValue).Column("CollectedValue").Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            Map(x => x.IsUserCreated).Column("IsUserSupplied").Not.Nullable();
            Map(x => x.ReadOnly).Column("ReadOnly").Not.Nullable();
            Map(x => x.ElementType);
            Map(x => x.Description).Nullable().Length(Constants.VariableDescriptor.MAX_DESCRIPTION_LENGTH);
            Map(x => x.CollectorId).Nullable();
        }
    }
}

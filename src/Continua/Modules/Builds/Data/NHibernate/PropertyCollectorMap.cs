using Continua.Properties;
using Continua.Shared.Constants;
using FluentNHibernate.Mapping;
using Database = Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps the property collectors (core_propertycollector); the plug-ins are stored as XML and
    /// the description comes from the plug-in. The ids are assigned: the fixed and default
    /// collectors keep theirs.
    /// </summary>
    internal class PropertyCollectorMap : ClassMap<PropertyCollector>
    {
        public PropertyCollectorMap()
        {
            Table(Database.TableNames.EscapeTableName("core_propertycollector"));
            Id(x => x.Id).GeneratedBy.Assigned();
            Map(x => x.Namespace).Not.Nullable().Length(Constants.VariableDescriptor.MAX_NAMESPACE_LENGTH);
            Map(x => x.PlugInString).Column("PlugIn").Not.Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            Map(x => x.DefaultPlugInString).Column("DefaultPlugIn").Nullable().Length(Constants.VariableDescriptor.MAX_VALUE_AND_SCHEMA_LENGTH);
            Map(x => x.RunOn).Not.Nullable();
            Map(x => x.UserCreated).Not.Nullable();
        }
    }
}

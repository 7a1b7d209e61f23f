/*
 * Maps Workspace to builds_workspace with a cached GUID-comb id, a required relative path of up to
 * 1024 characters, and a clean-up flag.
 */
using FluentNHibernate.Mapping;
using Continua.Shared.Constants.Database;

namespace Continua.Modules.Builds.Data.NHibernate
{
    internal class WorkspaceMapping : ClassMap<Workspace>
    {
        public WorkspaceMapping()
        {
            Table(TableNames.EscapeTableName("builds_workspace"));
            Cache.ReadWrite().IncludeNonLazy();
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.RelativePath).Not.Nullable().Length(1024);
            Map(x => x.CanCleanUp);
        }
    }
}

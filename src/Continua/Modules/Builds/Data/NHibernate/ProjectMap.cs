/*
 * Maps projects onto the project table named in the shared core constants. Scalar settings become
 * columns, the variable namespace is a required many-to-one, and configurations hang off a
 * ProjectId column. Saving a project saves its namespace with it, but configurations must be saved
 * by themselves.
 */
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Database = Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;

namespace Continua.Modules.Builds.Data.NHibernate
{
    /// <summary>
    /// Maps projects; a project owns its variable namespace, while its configurations are saved on
    /// their own.
    /// </summary>
    internal class ProjectMap : ClassMap<Project>
    {
        public ProjectMap()
        {
            Table(Database.TableNames.EscapeTableName(CoreConstants.Database.TableNames.Project));
            Id(x => x.Id).GeneratedBy.GuidComb();
            Map(x => x.Name).Length(128).Not.Nullable();
            Map(x => x.NameLower).Length(128).Not.Nullable();
            Map(x => x.NameSortCode).Length(256);
            Map(x => x.Slug).Not.Nullable();
            Map(x => x.Description);
            Map(x => x.VersionFormat).Nullable();
            Map(x => x.NextBuildNumber).Nullable();
            Map(x => x.DecrementBuildNumberOnDiscard).Not.Nullable();
            Map(x => x.DailyBuildNumberResetNumber).Not.Nullable();
            Map(x => x.Archived).Not.Nullable();
            References(x => x.Variables).Column("VariableNamespaceId").Cascade.All().Not.Nullable();
            // Because of Inverse, the ProjectId column is written from the configuration side, so
            // adding to Configurations alone stores no link.
            HasMany(x => x.Configurations).KeyColumn("ProjectId").Inverse().Cascade.None();
        }
    }
}

/*
 * Maps the Artifact entity to its table with FluentNHibernate, setting column lengths and NOT NULL
 * constraints for every mapped property.
 */
using System;
using Continua.Shared.Constants.Database;
using FluentNHibernate.Mapping;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	internal class ArtifactMapping : ClassMap<Artifact>
	{
		public ArtifactMapping()
		{
			Table(Shared.Constants.Database.TableNames.EscapeTableName("builds_artifact"));

			// GuidComb makes NHibernate generate GUIDs with a time-ordered part, so new ids are
			// not fully random.
			Id(x => x.Id).GeneratedBy.GuidComb();

			Map(x => x.FileName).Not.Nullable().Length(1024);

			Map(x => x.FileNameSortCode).Not.Nullable().Length(1024);

			Map(x => x.RelativePath).Not.Nullable().Length(10240);

			Map(x => x.RelativePathSortCode).Not.Nullable().Length(10240);

			Map(x => x.FileSize).Not.Nullable();

			Map(x => x.Hash).Not.Nullable().Length(256);

			Map(x => x.Deleted).Not.Nullable();

			// UtcDateTimeType stores and loads the value as UTC.
			Map(x => x.Created).Not.Nullable().CustomType<UtcDateTimeType>();

			Map(x => x.MetaData).Not.Nullable().Length(10240);

			Map(x => x.ViewerType).Not.Nullable().Length(128);
		}
	}
}

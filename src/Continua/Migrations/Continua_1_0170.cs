/*
 * Makes core_user.username unique. Duplicate usernames are first renamed and archived, because a
 * unique index cannot be built over them. Then any old username index is dropped and recreated as
 * unique.
 */
using System;
using FluentMigrator;



namespace Continua.Migrations
{
	[Migration( 170, "Update username index on user table with unique constraint" )]
	public class Continua_1_0170 : Migration
	{
		/// <summary>
		/// For each username, keeps the row ranked unarchived first, then null, then archived, with
		/// the lowest ctid first. All other rows get a date and ctid suffix, and archived is set to
		/// true.
		/// </summary>
		private static string _postgreSqlRemoveDuplicatesSql = @"
				UPDATE core_user a
				SET username = CONCAT(a.username, '_archived_as_duplicate_', to_char(NOW(), 'DD-MM-YYYY'), '_', a.ctid), archived = True
				WHERE a.ctid <>
				(
					 SELECT b.ctid
					 FROM core_user b
					 WHERE a.username = b.username
					 ORDER BY
						CASE WHEN b.archived THEN 3
							WHEN b.archived IS NULL THEN 2
							ELSE 1 END,
						b.ctid
					 LIMIT 1
				)";

		/// <summary>
		/// Applies the same ranking through ROW_NUMBER. Rows with RN above 1 get the date and RN
		/// appended; for example, a third copy ends in _3.
		/// </summary>
		private static string _sqlServerRemoveDuplicatesSql = @"
				WITH cte 
				AS
				(
					SELECT TOP 100 PERCENT ROW_NUMBER() OVER
					(
						PARTITION BY username
						ORDER BY
							CASE WHEN archived = 1 THEN 3
								WHEN archived IS NULL THEN 2
								ELSE 1 END
					) RN, username, archived
					FROM core_user 
					ORDER BY
						CASE WHEN archived = 1 THEN 3
							WHEN archived IS NULL THEN 2
							ELSE 1 END,
						RN
				) 
				UPDATE cte
					SET archived = 1,
					username = username + '_archived_as_duplicate_' + CONVERT(nvarchar, CONVERT(date, GETDATE())) + '_' + CONVERT(nvarchar, RN)
					WHERE RN > 1";

		public override void Up()
		{
			IfDatabase( "sqlserver" ).Execute.Sql( _sqlServerRemoveDuplicatesSql );
			IfDatabase( "postgres" ).Execute.Sql( _postgreSqlRemoveDuplicatesSql );

			if( Schema.Table( "core_user" ).Index( "ix_core_user_username" ).Exists() )
				Delete.Index( "ix_core_user_username" ).OnTable( "core_user" );

			Create.Index().OnTable( "core_user" ).OnColumn( "username" ).Ascending().WithOptions().Unique();
		}

		public override void Down()
		{
		}
	}
}

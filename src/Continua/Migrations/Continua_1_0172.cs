/*
 * Removes duplicate ids from builds_repositorydata so a primary key can be created on id, then
 * links builds_repository.repodataid to it. It also adds single-column indexes on several foreign
 * key columns in build tables. The deletion must run first because a primary key cannot be built
 * over repeated ids. The key must exist before the foreign key can reference it. Each constraint
 * and index is created only when one with that name is absent.
 */
using System;
using FluentMigrator;
using Continua.Shared.Constants.Database;



namespace Continua.Migrations
{
	[Migration( 172, "Remove any dups and ensure that pk and fk exists on builds_repositorydata table. Add indexes to some foreign keys on build tables." )]
	public class Continua_1_0172: Migration
	{
		/// <summary>
		/// For each id, keeps the row with the latest lastchecked, breaking ties by the lowest
		/// ctid, and deletes the rest. For example, three rows for one id leave only the most
		/// recently checked.
		/// </summary>
		private static string _postgreSqlRemoveDuplicatesSql = @"
				DELETE FROM builds_repositorydata a
				WHERE a.ctid <>
				(
					 SELECT b.ctid
					 FROM builds_repositorydata b
					 WHERE a.id = b.id
					 ORDER BY
						b.lastchecked DESC,
						b.ctid
					 LIMIT 1
				)";

		/// <summary>
		/// Same rule on SQL Server: ROW_NUMBER numbers each id's rows from newest lastchecked, and
		/// deleting through the CTE removes rows numbered above 1 from builds_repositorydata.
		/// </summary>
		private static string _sqlServerRemoveDuplicatesSql = @"
				WITH cte 
				AS
				(
					SELECT TOP 100 PERCENT ROW_NUMBER() OVER
					(
						PARTITION BY id
						ORDER BY lastchecked DESC
					) RN, lastchecked
					FROM builds_repositorydata 
					ORDER BY lastchecked DESC
				) 
				DELETE cte WHERE RN > 1";

		public override void Up()
		{
			// Both scripts are registered, but only the one matching the current database runs,
			// and it runs before the primary key is created.
			IfDatabase( "sqlserver" ).Execute.Sql( _sqlServerRemoveDuplicatesSql );
			IfDatabase( "postgres" ).Execute.Sql( _postgreSqlRemoveDuplicatesSql );

			if( !Schema.Table( "builds_repositorydata" ).Constraint( "pk_builds_repositorydata" ).Exists() )
				Create.PrimaryKey().OnTable( "builds_repositorydata" ).Column( "id" );

			// The same generated name is used for both the existence check and the creation, so a
			// rerun finds the key and skips it.
			string fkName = TableNames.ForeignKeyNamer( "builds_repository", "builds_repositorydata" );

			if( !Schema.Table( "builds_repository" ).Constraint( fkName ).Exists() )
			{
				Create.ForeignKey( fkName ).FromTable( "builds_repository" )
					.ForeignColumn( "repodataid" )
					.ToTable( "builds_repositorydata" )
					.PrimaryColumn( "id" );
			}

			// Each check looks up an ix_<table>_<column> name, but Create.Index() is given no
			// name. Skipping on a rerun therefore depends on the generated name matching that
			// lookup.
			if( !Schema.Table( "builds_unittestmessage" ).Index( "ix_builds_unittestmessage_unittestid" ).Exists() )
				Create.Index().OnTable( "builds_unittestmessage" ).OnColumn( "unittestid" );

			if( !Schema.Table( "builds_agent" ).Index( "ix_builds_agent_agentauthorizationid" ).Exists() )
				Create.Index().OnTable( "builds_agent" ).OnColumn( "agentauthorizationid" );

			if( !Schema.Table( "builds_changeset" ).Index( "ix_builds_changeset_branchid" ).Exists() )
				Create.Index().OnTable( "builds_changeset" ).OnColumn( "branchid" );

			if( !Schema.Table( "builds_changesettag" ).Index( "ix_builds_changesettag_changesetid" ).Exists() )
				Create.Index().OnTable( "builds_changesettag" ).OnColumn( "changesetid" );

			if( !Schema.Table( "builds_repository" ).Index( "ix_builds_repository_repodataid" ).Exists() )
				Create.Index().OnTable( "builds_repository" ).OnColumn( "repodataid" );

			if( !Schema.Table( "builds_repository" ).Index( "ix_builds_repository_issueconnectorid" ).Exists() )
				Create.Index().OnTable( "builds_repository" ).OnColumn( "issueconnectorid" );

			if( !Schema.Table( "builds_repository" ).Index( "ix_builds_repository_configurationid" ).Exists() )
				Create.Index().OnTable( "builds_repository" ).OnColumn( "configurationid" );

			if( !Schema.Table( "builds_buildcomments" ).Index( "ix_builds_buildcomments_buildid" ).Exists() )
				Create.Index().OnTable( "builds_buildcomments" ).OnColumn( "buildid" );

			if( !Schema.Table( "builds_buildcomments" ).Index( "ix_builds_buildcomments_userid" ).Exists() )
				Create.Index().OnTable( "builds_buildcomments" ).OnColumn( "userid" );

			if( !Schema.Table( "builds_configuration" ).Index( "ix_builds_configuration_statisticsid" ).Exists() )
				Create.Index().OnTable( "builds_configuration" ).OnColumn( "statisticsid" );

			if( !Schema.Table( "builds_configuration" ).Index( "ix_builds_configuration_latestconfigurationversionid" ).Exists() )
				Create.Index().OnTable( "builds_configuration" ).OnColumn( "latestconfigurationversionid" );

			if( !Schema.Table( "builds_configuration" ).Index( "ix_builds_configuration_variablenamespaceid" ).Exists() )
				Create.Index().OnTable( "builds_configuration" ).OnColumn( "variablenamespaceid" );

			if( !Schema.Table( "builds_triggervariable" ).Index( "ix_builds_triggervariable_triggerid" ).Exists() )
				Create.Index().OnTable( "builds_triggervariable" ).OnColumn( "triggerid" );

			if( !Schema.Table( "builds_trigger" ).Index( "ix_builds_trigger_dataid" ).Exists() )
				Create.Index().OnTable( "builds_trigger" ).OnColumn( "dataid" );

			if( !Schema.Table( "builds_agentcondition" ).Index( "ix_builds_agentcondition_agentid" ).Exists() )
				Create.Index().OnTable( "builds_agentcondition" ).OnColumn( "agentid" );
		}

		public override void Down()
		{
		}
	}
}

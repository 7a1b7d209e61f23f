/*
 * Sets the parent namespace of each build configuration's variable namespace to its project's
 * variable namespace, with UPDATE syntax written separately for each provider.
 */
using FluentMigrator;

namespace Continua.Migrations;

[Migration(75)]
public class Continua_1_0075 : Migration
{
    public override void Up()
    {
        // Rows that already point at the project's namespace are skipped, and a NULL
        // parentnamespaceid fails the != test, so it is not set either.
        this.IfDatabase("sqlserver").Execute.Sql(
            @" UPDATE
					variableNameSpace
				 SET
					variableNameSpace.parentnamespaceid = project.variablenamespaceid
				 FROM core_project project
				  INNER JOIN builds_configuration config on config.projectid = project.id
				  INNER JOIN core_variablenamespace variableNameSpace on variableNameSpace.id = config.variablenamespaceid
				  WHERE project.variablenamespaceid != variableNameSpace.parentnamespaceid");
        
        // The target cvns is matched to the joined copy vns by id, which limits each update to the
        // namespace found through the join.
        this.IfDatabase("postgres").Execute.Sql(
            @"UPDATE
			   core_variablenamespace AS cvns
			 SET
				parentnamespaceid = project.variablenamespaceid
			 FROM core_project project
			  INNER JOIN builds_configuration config on config.projectid = project.id
			  INNER JOIN core_variablenamespace vns on vns.id = config.variablenamespaceid 
			  WHERE project.variablenamespaceid != vns.parentnamespaceid AND (vns.id = cvns.id)");
    }

    public override void Down()
    {
    }
}

/*
 * Migrates permission names in the ACL entry permission and role permission tables. Old names are
 * renamed, obsolete names are deleted, and rows that have become identical are removed. The order
 * matters: renaming first lets several old names collapse onto one new name, such as four
 * collector permissions all becoming Administration.ManageCIServer, and that creates the
 * duplicates that the last step deletes.
 */
using Continua.Shared.Constants.Database;
using FluentMigrator;
using System.Collections.Generic;

namespace Continua.Migrations
{
	[Migration(19)]
	public class Continua_1_0019 : Migration
	{
		/// <summary>
		/// For each group with the same permission, entry and assignment type, this keeps the row
		/// with the lowest Postgres ctid and deletes the rest.
		/// </summary>
		public static string Postgres_RemoveDups = "DELETE FROM " + TableNames.AccessControlListEntryPermission + " a WHERE a.ctid <> (SELECT min(b.ctid) FROM " + TableNames.AccessControlListEntryPermission + " b WHERE a.permission = b.permission AND a.accesscontrollistentryid = b.accesscontrollistentryid AND a.assignmenttype = b.assignmenttype)";

		public override void Up()
		{
			// Keys are exact old permission strings, and several keys share one value. Builds.*
			// and Membership.* match only rows that store that literal text, because the update
			// compares with equality.
			Dictionary<string,string> oldToNew = new Dictionary<string, string>();

			oldToNew.Add("Projects.Update", "Projects.Edit");
			oldToNew.Add("Builds.CreateConfiguration","Configurations.Create");
			oldToNew.Add("Builds.DeleteConfiguration","Configurations.Delete");
			oldToNew.Add("Builds.EditConfiguration","Configurations.Edit");
			oldToNew.Add("Builds.ViewConfiguration","Configurations.View");
			oldToNew.Add("Builds.StartConfiguration","Builds.Start");
			oldToNew.Add("Builds.StopConfiguration","Builds.Stop");
			oldToNew.Add("Builds.DeleteComment","Builds.Comment");
			oldToNew.Add("Builds.CreateCollectors","Administration.ManageCIServer");
			oldToNew.Add("Builds.ViewCollectors","Administration.ManageCIServer");
			oldToNew.Add("Builds.EditCollectors","Administration.ManageCIServer");
			oldToNew.Add("Builds.DeleteCollectors","Administration.ManageCIServer");
			oldToNew.Add("Builds.EditIssueConnector","Administration.ManageCIServer");
			oldToNew.Add("Builds.DeleteIssueConnector","Administration.ManageCIServer");
			oldToNew.Add("Builds.ViewAgents","Administration.ManageCIAgents");
			oldToNew.Add("Builds.EditAgents","Administration.ManageCIAgents");
			oldToNew.Add("Builds.DeleteAgents","Administration.ManageCIAgents");
			oldToNew.Add("Builds.*", "Configurations.*");
			oldToNew.Add("Membership.*","Administration.Administrator");

		// These permissions have no successor, so their rows are deleted rather than renamed.
		List<string> remove= new List<string>();
		remove.Add("Builds.DisableConfiguration");
		remove.Add("Builds.EnableConfiguration");
		remove.Add("Builds.CreateRepository");
		remove.Add("Builds.ViewRepository");
		remove.Add("Builds.EditRepository");
		remove.Add("Builds.DeleteRepository");
		remove.Add("Builds.EditCleanupPolicy");
		remove.Add("Builds.PauseConfiguration");
		remove.Add("Builds.EditBuild");
		remove.Add("Membership.CreateGroups");
		remove.Add("Membership.CreateUser");
		remove.Add("Membership.DeleteGroups");
		remove.Add("Membership.DeleteUser");
		remove.Add("Membership.UpdateGroups");
		remove.Add("Membership.UpdateUser");
		remove.Add("Membership.ViewGroups");
		remove.Add("Membership.ViewUsers");
		remove.Add("Notification.*");
		remove.Add("Notification.CreateSubscriptions");
		remove.Add("Notification.DeleteSubscriptions");
		remove.Add("Notification.UpdatePublishers");
		remove.Add("Notification.UpdateSubscriptions");
		remove.Add("Notification.UpdateTemplates");
		remove.Add("Notification.ViewPublishers");
		remove.Add("Notification.ViewSubscriptions");
		remove.Add("Notification.ViewTemplates");
		remove.Add("");

		foreach (var pair in oldToNew)
			{
				
				// Each pair runs one update per table. A row whose permission is not a key keeps
				// its name.
				Execute.Sql($"Update {TableNames.AccessControlListEntryPermission} set {ACLEntryPermission.Permission} = '{pair.Value}' where {ACLEntryPermission.Permission} = '{pair.Key}'");
				Execute.Sql($"Update {TableNames.RolePermission} set {RolePermission.Permission} = '{pair.Value}' where {RolePermission.Permission} = '{pair.Key}'");
			}

			foreach (var item in remove)
			{
				Execute.Sql($"DELETE FROM {TableNames.AccessControlListEntryPermission} WHERE {ACLEntryPermission.Permission} = '{item}'");
				Execute.Sql($"DELETE FROM {TableNames.RolePermission} WHERE {ACLEntryPermission.Permission} = '{item}'");
			}

			// An ACL entry permission row counts as a duplicate when it has the same permission,
			// entry and assignment type as another row.
			var names = new string[]
			{
				ACLEntryPermission.Permission,
				ACLEntryPermission.AccessControlListEntryId,
				ACLEntryPermission.AssignmentType
			};

			// Helper builds delete SQL for each engine from the table and column names. IfDatabase
			// restricts each statement to its own engine.
			IfDatabase("sqlserver").Execute.Sql(Helper.GetRemoveDuplicatesSQLServerStr(TableNames.AccessControlListEntryPermission,names));
			IfDatabase("postgres").Execute.Sql(Helper.GetRemoveDuplicatesPostgresStr(TableNames.AccessControlListEntryPermission, names));

			// Role permissions count as duplicates when both role and permission match.
			names = new string[]
			{
				RolePermission.RoleId,
				RolePermission.Permission
			};

			IfDatabase("sqlserver").Execute.Sql(Helper.GetRemoveDuplicatesSQLServerStr(TableNames.RolePermission, names));
			IfDatabase("postgres").Execute.Sql(Helper.GetRemoveDuplicatesPostgresStr(TableNames.RolePermission, names));
		}

		public override void Down()
		{
		}
	}
}

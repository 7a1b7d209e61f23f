/*
 * Finds non-archived projects and build configurations that have expiration policy or policy rule
 * rows. Each method opens its own connection, runs one Dapper query and calls ToList before the
 * connection is disposed. Project queries keep only rows with a null configuration id.
 * Configuration queries attach the joined project to Configuration.Project and can be limited to
 * one project.
 */
using Continua.Core.Entities;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Continua.Modules.Builds.Data.Dapper
{
	public class BuildExpiryPolicyData : DapperData
	{
		public BuildExpiryPolicyData(IDatabaseFactory factory) : base(factory)
		{
		}

		/// <summary>
		/// The inner join returns one Project per matching policy row.
		/// </summary>
		public IList<Project> GetProjectsWithCleanupPolicy()
		{
			var query = @"SELECT p.* FROM core_project p
				INNER JOIN builds_expirationpolicy bcp
				ON bcp.projectid = p.id
				WHERE bcp.projectid IS NOT NULL AND bcp.configurationid IS NULL AND p.archived = @falsy";

			using (var connection = DatabaseFactory.NewConnection())
				return connection.Connection.Query<Project>(query, new { falsy = false }).ToList();
		}

		/// <summary>
		/// A null projectId leaves out the project filter and returns configurations from every
		/// project.
		/// </summary>
		public IList<Configuration> GetConfigurationsWithCleanupPolicy(Guid? projectId = null)
		{
			var query = @"SELECT c.*, p.* FROM builds_configuration c
				INNER JOIN builds_expirationpolicy bcp
				ON bcp.configurationid = c.id
				INNER JOIN core_project p
				ON c.projectid = p.id
				WHERE bcp.configurationid IS NOT NULL AND c.archived = @falsy";

			if (projectId != null)
				query += " AND c.ProjectId = @projectId";

			using (var connection = DatabaseFactory.NewConnection())
				return connection.Connection.Query<Configuration, Project, Configuration>(query, (c, p) =>
				{
					c.Project = p;
					return c;
				}, new { projectId, falsy = false }).ToList();
		}

		/// <summary>
		/// Joins on rule rows instead of policy rows, so a configuration with two rules is returned
		/// twice.
		/// </summary>
		public IList<Configuration> GetConfigurationsWithCleanupPolicyRules(Guid? projectId = null)
		{
			var query = @"SELECT c.*, p.* FROM builds_configuration c
				INNER JOIN builds_expirationpolicyrule bcpr
				ON bcpr.configurationid = c.id
				INNER JOIN core_project p
				ON c.projectid = p.id
				WHERE bcpr.configurationid IS NOT NULL AND c.archived = @falsy";

			if (projectId != null)
				query += " AND c.ProjectId = @projectId";

			using (var connection = DatabaseFactory.NewConnection())
				return connection.Connection.Query<Configuration, Project, Configuration>(query, (c, p) =>
				{
					c.Project = p;
					return c;
				}, new { projectId, falsy = false }).ToList();
		}

		public IList<Project> GetProjectsWithCleanupPolicyRules()
		{
			var query = @"SELECT p.* FROM core_project p
				INNER JOIN builds_expirationpolicyrule bcpr
				ON bcpr.projectid = p.id
				WHERE bcpr.projectid IS NOT NULL AND bcpr.configurationid IS NULL AND p.archived = @falsy";

			using (var connection = DatabaseFactory.NewConnection())
				return connection.Connection.Query<Project>(query, new { falsy = false }).ToList();
		}
	}
}

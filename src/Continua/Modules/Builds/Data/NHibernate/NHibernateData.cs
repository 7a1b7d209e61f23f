/*
 * Holds the IDatabase handed in at construction. The setter lets callers replace it later.
 */
using Continua.Shared.Data;
using Continua.Shared.Data.Hibernate;
using Continua.Modules.Builds.Data.NHibernate;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class NHibernateData
	{
		#region Constructors

		public NHibernateData(IDatabase database)
		{
			Database = database;
		}

		#endregion

		#region Properties

		public IDatabase Database { get; set; }

		#endregion
	}
}

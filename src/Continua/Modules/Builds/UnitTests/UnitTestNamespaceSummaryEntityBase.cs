namespace Continua.Modules.Builds.UnitTests
{
	/// <summary>
	/// Summarises the unit tests in a namespace, stored in the database.
	/// </summary>
	public class UnitTestNamespaceSummaryEntityBase : UnitTestAssemblySummaryEntityBase
	{
		/// <summary>
		/// The unit test namespace.
		/// </summary>
		public virtual string Namespace { get; set; }
	}
}

namespace Continua.Modules.Builds.UnitTests
{
	/// <summary>
	/// Summarises the unit tests in a namespace, stored in the database.
	/// </summary>
	public class UnitTestNamespaceSummary : UnitTestNamespaceSummaryEntityBase
	{
		/// <summary>
		/// Constructs a new instance of this class.
		/// </summary>
		public UnitTestNamespaceSummary()
		{
		}

		/// <summary>
		/// Determines whether two unit test namespace summaries are equal.
		/// </summary>
		/// <param name="obj">The object to compare to.</param>
		/// <returns>True if the two objects are the same, false otherwise.</returns>
		public override bool Equals(object obj)
		{
			// Identity is the build, assembly and namespace together; counts and the Id are
			// ignored, so two rows for the same namespace in one build compare equal.
			var summary = obj as UnitTestNamespaceSummary;

			if(summary != null && BuildId == summary.BuildId && AssemblyName == summary.AssemblyName && Namespace == summary.Namespace)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the hash code for this object.
		/// </summary>
		/// <returns>An integer hash code.</returns>
		public override int GetHashCode()
		{
			// Must combine the same three fields that Equals compares. Throws if AssemblyName or
			// Namespace is null.
			return BuildId.GetHashCode() ^ AssemblyName.GetHashCode() ^ Namespace.GetHashCode();
		}
	}
}

namespace Continua.Modules.Builds.Actions.UnitTest
{
	/// <summary>
	/// DUnit verbosity
	/// </summary>
	public enum DUnitVerbosity
	{
		/// <summary>
		/// Includes information level messages
		/// </summary>
		Information,
		/// <summary>
		/// Includes warning level messages
		/// </summary>
		Warning,
		/// <summary>
		/// Shows only error messages
		/// </summary>
		Error
	}
}

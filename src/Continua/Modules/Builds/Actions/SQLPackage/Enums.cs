namespace Continua.Modules.Builds.Actions.SQLPackage
{
	/// <summary>
	/// Sql Package authentication type
	/// </summary>
	public enum SqlPackageAuthenticationType
	{
		/// <summary>
		/// Windows authentication
		/// </summary>
		WindowsAuthentication,
		/// <summary>
		/// Username and password
		/// </summary>
		UsernameAndPassword
	}

	/// <summary>
	/// Sql package connection type
	/// </summary>
	public enum SqlPackageConnectionType
	{
		/// <summary>
		/// Connection string
		/// </summary>
		ConnectionString,
		/// <summary>
		/// Connection properties
		/// </summary>
		ConnectionProperties,
		/// <summary>
		/// File
		/// </summary>
		File
	}

	/// <summary>
	/// SqlPackage verbosity
	/// </summary>
	public enum SqlPackageVerbosity
	{
		/// <summary>
		/// Quiet
		/// </summary>
		Quiet,
		/// <summary>
		/// Normal
		/// </summary>
		Normal,
		/// <summary>
		/// Diagnostics
		/// </summary>
		Diagnostics
	}
}

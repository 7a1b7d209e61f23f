namespace Continua.Modules.Builds.Actions.SSH
{
	/// <summary>
	/// SSH run script options
	/// </summary>
	public enum SSHRunScriptOption
	{
		/// <summary>
		/// Script file
		/// </summary>
		ScriptFile,
		/// <summary>
		/// Commands
		/// </summary>
		Commands
	}
}

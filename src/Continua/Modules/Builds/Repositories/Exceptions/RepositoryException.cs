using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	/// <summary>
	/// Raised when a repository cannot be brought to the state a build or check asked for.
	/// </summary>
	[Serializable]
	public class RepositoryException : ContinuaException
	{
		public RepositoryException(string message) : base(message)
		{
		}
	}
}

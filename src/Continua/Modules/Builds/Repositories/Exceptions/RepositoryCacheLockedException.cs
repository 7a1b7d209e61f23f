using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Repositories.Exceptions
{
	/// <summary>
	/// Raised when a repository cache method is called outside RepositoryCache.WithLock.
	/// </summary>
	[Serializable]
	public class RepositoryCacheLockedException : ContinuaException
	{
		public RepositoryCacheLockedException(string message) : base(message)
		{
		}
	}
}

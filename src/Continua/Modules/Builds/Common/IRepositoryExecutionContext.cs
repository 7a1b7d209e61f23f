/*
 * Describes the state that a repository operation runs with: cancellation, server properties,
 * repository identity and timeout, and how far change-set reading has got.
 */
using System;
using Continua.Common.Extensions;
using System.Collections.Generic;
using System.Threading;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Common
{   
	public interface IRepositoryExecutionContext : IDisposable
	{
		CancellationTokenSource CancelTokenSource { get; }
		IDictionary<string,string> ServerProperties { get; }
		bool IsOnAgent { get; }
		void RequestTerminate();
		DateTime LatestCachedUpdate { get; set;}
		/// <summary>
		/// These are settable, unlike the identity members, so the operation can record its last
		/// change set and that change set's date as it goes.
		/// </summary>
		int LastChangeSetID { get; set; }
		DateTime? LastChangeSetDateTime { get; set; }
		string RepositoryShortId { get; }
		Guid RepositoryId { get; }
		Int32 RepositoryTimeout { get; }
		Dictionary<String,String> RepositoryState { get; }
		String RepositoryName { get; }
	}
}

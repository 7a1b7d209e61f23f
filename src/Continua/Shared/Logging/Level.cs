using System;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// How much a logger writes, from least to most. Minimal writes only high importance messages,
	/// Normal medium and high, Information everything but debug messages, Debug everything.
	/// </summary>
	[Serializable]
	public enum Level
	{
		Minimal = 0,
		Normal = 1,
		Information = 2,
		Debug = 3
	}
}

namespace Continua.Shared.Logging
{
	/// <summary>
	/// The application's logger. Until SetLogger is called messages go nowhere.
	/// </summary>
	public static class Log
	{
		private static ILogger _write = new CompositeLogger(new ILogger[0]);

		public static ILogger Write
		{
			get { return _write; }
		}

		public static void SetLogger(ILogger logger)
		{
			_write = logger;
		}
	}
}

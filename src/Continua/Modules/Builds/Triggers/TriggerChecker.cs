using System;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Triggers
{
	/// <summary>
	/// Handles the checking of a trigger asynchronously.
	/// </summary>
	internal class TriggerChecker : IAsyncChecker
	{
		readonly ILogger _logger;

		/// <summary>
		/// The async result object for when we are checking the trigger asynchronously.
		/// </summary>
		private IAsyncResult _asyncTriggerCheckResult;

		/// <summary>
		/// The delegate that we are using to asynchronously evaluate the trigger.
		/// </summary>
		private readonly Func<TriggerInfo, Boolean> _triggerCheckDelegate;

		/// <summary>
		/// Gets the name of the category to use when logging.
		/// </summary>
		private readonly String _logCategory;

		/// <summary>
		/// Gets the name to use when logging.
		/// </summary>
		private readonly String _logName;

		/// <summary>
		/// Used to lock async result manipulation.
		/// </summary>
		private readonly object _asyncResultLock = new object();

		/// <summary>
		/// Creates a new instance of the <see cref="TriggerChecker" /> class.
		/// </summary>
		/// <param name="trigger">The trigger that this checker is checking.</param>
		/// <param name="logger">The logger.</param>
		public TriggerChecker(TriggerInfo trigger, ILogger logger)
		{
			_logger = logger;
			_logCategory = "Trigger";
			_logName = trigger.Name;

			this.Trigger = trigger;
			this._asyncTriggerCheckResult = null;
			// The delegate is created once, so BeginInvoke and EndInvoke always run on the same
			// instance.
			this._triggerCheckDelegate = Check;
		}

		/// <summary>
		/// Checks a trigger.
		/// </summary>
		/// <param name="trigger">The trigger to check.</param>
		/// <returns>True if the build needs to be triggered, false otherwise.</returns>
		protected Boolean Check(TriggerInfo trigger)
		{
			return trigger.Execute();
		}

		/// <summary>
		/// Gets or sets the trigger this checker is checking.
		/// </summary>
		public TriggerInfo Trigger { get; set; }

		/// <summary>
		/// Gets or sets the result of the trigger check (if wanted).
		/// </summary>
		public Boolean Result { get; set; }

		/// <summary>
		/// Gets whether the checker is busy performing a trigger check (asynchronously).
		/// </summary>
		public Boolean Busy { get; protected set; }

		/// <summary>
		/// Checks the trigger asynchronously.
		/// </summary>
		/// <returns>True if the trigger check completed since last being invoked, false otherwise.</returns>
		public Boolean Check()
		{
			// If we are not already executing asynchronously we need to begin a new invocation...
			if(this._asyncTriggerCheckResult == null)
			{
				this.Busy = true;
				// BeginInvoke on a delegate needs .NET Framework; it runs Execute on a thread-pool
				// thread.
				this._asyncTriggerCheckResult = this._triggerCheckDelegate.BeginInvoke(this.Trigger, null, null);
			}
			// ...Otherwise, if check has finished we store the result and tidy up...
			else if(this._asyncTriggerCheckResult != null && this._asyncTriggerCheckResult.IsCompleted)
			{
				try
				{
					lock(_asyncResultLock)
					{
						// Checked again under the lock because ResetState may have cleared the
						// result between the outer test and this point.
						if(_asyncTriggerCheckResult == null)
						{
							return false;
						}

						// EndInvoke rethrows any exception that Execute raised. The catch below
						// still reports completion, and sets Result to false.
						this.Result = this._triggerCheckDelegate.EndInvoke(this._asyncTriggerCheckResult);
						this._asyncTriggerCheckResult = null;
					}
					// This line is also reached when the inner null check returns early, but in
					// that case Busy was already cleared by ResetState.
					this.Busy = false;
				}
				catch(Exception ex)
				{
					lock(_asyncResultLock)
					{
						this._asyncTriggerCheckResult = null;
						this.Result = false;
					}
					this.Busy = false;
					HandleCheckException(ex);
				}

				return true; // .. Yes! Completed!
			}

			return false;
		}

		/// <summary>
		/// Resets the state of the trigger checker.
		/// </summary>
		/// <param name="terminate">Whether to ensure the execution stops.</param>
		/// <param name="resetting">Whether we are resetting the thread.</param>
		/// <returns>True if successfully reset, false otherwise.</returns>
		public Boolean ResetState(Boolean terminate = false, Boolean resetting = false)
		{
			lock(_asyncResultLock)
			{
				// When a check is still running, EndInvoke blocks until it finishes; the terminate
				// and resetting flags do not change this.
				if(this._asyncTriggerCheckResult != null && !this._asyncTriggerCheckResult.IsCompleted)
				{
					try
					{
						_triggerCheckDelegate.EndInvoke(_asyncTriggerCheckResult);
					}
					catch
					{
						//do nothing
					}
				}

				// Clears the state every time, so the next Check call starts a fresh evaluation.
				this._asyncTriggerCheckResult = null;
				this.Busy = false;
				this.Result = false;
			}

			return true;
		}

		/// <summary>
		/// Handles we are unable to check a trigger.
		/// </summary>
		/// <param name="ex">The exception thrown while checking the trigger.</param>
		/// <returns>true if the finished thread should be removed, false otherwise.</returns>
		public Boolean HandleCheckException(Exception ex)
		{
			_logger.Warning(this._logCategory, "Checking trigger {0} failed with error {1}{2}{3}", this._logName, ex.Message, Environment.NewLine, ex.ToString());
			// Always returns true, and Check ignores the return value.
			return true;
		}
	}
}

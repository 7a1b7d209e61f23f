/*
 * Decides on each scheduler check whether a periodic build trigger should fire, based on a
 * repeating interval, a start mode and an optional daily time window. Execute picks the reference
 * point it measures the interval from: the last trigger since the last modification, the save
 * time, or a configured start time. It then records in _correctedLastTriggerTime the interval slot
 * the firing belongs to, which the host reads through CorrectedLastTriggeredTime. EnabledAt turns
 * the window check into a local time-of-day comparison that can wrap past midnight.
 * UpdateLastTriggered moves the start time forward and switches the editing flags that control
 * which properties are shown.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Triggers.PlugIns {
	[Serializable]
	[PlugIn( "Time", "Periodic", HelpUrlKey = "PeriodicTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources" )]
	public class PeriodicTriggerPlugIn : TriggerPlugIn, IExecutableTriggerPlugin {
		/// <summary>
		/// Not stored directly: the getter and setter convert through Ticks, so Interval and Ticks
		/// always hold the same value.
		/// </summary>
		[PlugInProperty( "General", "Interval", Order = 1, Type = PlugInPropertyType.TimeSpan,
			TimeSpanUnits = "Minutes,Hours,Days", IsRequired = true )]
		public TimeSpan Interval {
			get {
				return new TimeSpan( Ticks );
			}
			set {
				Ticks = value.Ticks;
			}
		}

		/// <summary>
		/// Hidden flag that UpdateLastTriggered sets to true; the visibility rules below read it.
		/// </summary>
		[PlugInProperty( "General", "Editing", Type = PlugInPropertyType.Hidden, Default = "False" )]
		public bool Editing { get; set; }

		/// <summary>
		/// Shown only while Editing is true; its value is what ShouldResetLastTriggered returns.
		/// </summary>
		[PlugInProperty( "General", "Update trigger start time", Order = 2, Type = PlugInPropertyType.Boolean, Default = "True",
			ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ) )]
		[VisibilityRule( "Editing", PlugInRuleOperator.EqualTo, "true" )]
		public bool UpdateTriggerStart { get; set; }
		
		/// <summary>
		/// Both visibility rules must hold (And): UpdateTriggerStart is true and Editing is not
		/// true.
		/// </summary>
		[PlugInProperty( "General", "Start Trigger", Order = 3, Description = "When to run first or next trigger.",
			Type = PlugInPropertyType.Selection, Default = "OnSave", ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ),
			VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And )]
		[VisibilityRule( "UpdateTriggerStart", PlugInRuleOperator.EqualTo, "true" )]
		[VisibilityRule( "Editing", PlugInRuleOperator.NotEqualTo, "true" )]
		public TriggerStartType StartTrigger { get; set; }

		[PlugInProperty( "General", "Trigger Start", Order = 4, Type = PlugInPropertyType.DateTime )]
		[VisibilityRule( "UpdateTriggerStart", PlugInRuleOperator.EqualTo, "true" )]
		[VisibilityRule( "StartTrigger", PlugInRuleOperator.EqualTo, "AtSpecifiedTime" )]
		public DateTime TriggerStartTime {
			get {
				// When no start time has been stored, each read returns the current UTC time, so
				// the value moves forward between reads.
				return _triggerStartTime == null ? DateTime.UtcNow : _triggerStartTime.Value.EnsureUTCTime();
			}
			set {
				_triggerStartTime = value;
			}
		}

		[PlugInProperty( "Trigger Times", "Trigger only between specified times", Order = 20, Type = PlugInPropertyType.Boolean,
			Default = "False", ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ) )]
		public bool TriggerOnlyBetweenSpecifiedTimes { get; set; }

		private DateTime _triggerEnabledFrom;

		[PlugInProperty( "Trigger Times", "Enabled From", Order = 21, Type = PlugInPropertyType.Time, IsRequired = true )]
		[VisibilityRule( "TriggerOnlyBetweenSpecifiedTimes", PlugInRuleOperator.EqualTo, "true" )]
		public DateTime TriggerEnabledFrom {
			get {
				return _triggerEnabledFrom;
			}
			set {
				_triggerEnabledFrom = value.EnsureUTCTime();
			}
		}

		private DateTime _triggerDisabledFrom;

		[PlugInProperty( "Trigger Times", "Disabled From", Order = 22, Type = PlugInPropertyType.Time, IsRequired = true )]
		[VisibilityRule( "TriggerOnlyBetweenSpecifiedTimes", PlugInRuleOperator.EqualTo, "true" )]
		public DateTime TriggerDisabledFrom {
			get {
				return _triggerDisabledFrom;
			}
			set {
				_triggerDisabledFrom = value.EnsureUTCTime();
			}
		}

		/// <summary>
		/// Backing value for Interval.
		/// </summary>
		public long Ticks { get; set; }

		private DateTime? _triggerStartTime;
		/// <summary>
		/// Cleared at the start of every Execute call; after a true result it holds the interval
		/// slot this firing is counted against.
		/// </summary>
		private DateTime? _correctedLastTriggerTime;

		public override bool ExecuteAsynchronously {
			get {
				return false;
			}
		}

		/// <summary>
		/// Returns true when the build should run now. It works in local time for window and start
		/// comparisons, but steps slots against context.Time.
		/// </summary>
		public bool Execute( ITriggerExecutionContext context ) {
			_correctedLastTriggerTime = null;
			var triggerTime = context.Time.ToLocalTime();
			var triggerWindow = true;

			if( TriggerOnlyBetweenSpecifiedTimes ) {
				Log.Write.Debug( "Periodic Trigger", $"Checking periodic trigger is between enabling times {TriggerEnabledFrom.ToLocalTime():t} and {TriggerDisabledFrom.ToLocalTime():t}" );
				triggerWindow = EnabledAt( triggerTime );
			}

			// A last trigger from before the latest modification is ignored, so an edited trigger
			// is handled as if it had never fired.
			var lastTriggeredSinceModification = context.TriggeredSinceModification ? context.LastTriggered : null;
			var lastTrigTime = context.LastTriggered == null ? "{never}" : context.LastTriggered.Value.ToLocalTime().ToString();
			var lastModifiedTime = context.LastModified.ToLocalTime().ToString();
			var startTriggerTime = TriggerStartTime.ToLocalTime();

			Log.Write.Debug( "Periodic Trigger", $"Checking periodic trigger '{context.TriggerName}'. Trigger start time is {startTriggerTime}.\nTrigger start type is {StartTrigger}.\nLast triggered at {lastTrigTime}.\nLast modified at {lastModifiedTime}.\nCurrent local date time is {triggerTime}.\nInterval is {Interval}.\nLast triggered since modification = {( lastTriggeredSinceModification == null ? "{never}" : lastTriggeredSinceModification.Value.ToLocalTime().ToString() )}\nEnabled = {triggerWindow}" );

			// First-run handling; each start mode either decides outright or supplies a reference
			// time for the interval check below.
			if( lastTriggeredSinceModification == null ) {
				if( StartTrigger == TriggerStartType.OnSave ) {
					if( triggerWindow ) {
						if( TriggerOnlyBetweenSpecifiedTimes ) {
							// If the save happened outside the window, step forward from the save
							// time one interval at a time until a step lands inside the window.
							// With a 09:00–17:00 window, a save at 07:30 and a 1h interval, the
							// steps are 08:30 and then 09:30. It fires only if that slot is no
							// later than now.
							var t = context.LastModified;
							var enabledAt = EnabledAt( t );
							if( enabledAt == false ) {
								while( enabledAt == false ) {
									t = t + Interval;
									if( context.Time < t ) {
										Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' after save as trigger was disabled on save and  interval has not passed since" );
										return false;
									}
									enabledAt = EnabledAt( t );
								}
								Log.Write.Debug( "Periodic Trigger", $"Running periodic trigger '{context.TriggerName}' at interval after save" );
								_correctedLastTriggerTime = t;
								return true;
							}
						}
						// Saved inside the window (or no window set): fire immediately and count
						// this slot from the save time.
						_correctedLastTriggerTime = context.LastModified;
						Log.Write.Debug( "Periodic Trigger", $"Running periodic trigger '{context.TriggerName}' on save" );
						return true;
					}
					Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' on save as trigger is disabled" );
					return false;
				}
				if( StartTrigger == TriggerStartType.AtSpecifiedTime ) {
					if( triggerWindow == false ) {
						Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' at specified time as trigger is disabled" );
						return false;
					}
					// Before the configured start time has passed, nothing fires.
					if( triggerTime >= startTriggerTime ) {
						Log.Write.Debug( "Periodic Trigger", $"Specified time has passed for periodic trigger '{context.TriggerName}'." );
						if( TriggerOnlyBetweenSpecifiedTimes ) {
							// Same stepping as the on-save case, but it begins at the configured
							// start time.
							var t = TriggerStartTime;
							var enabledAt = EnabledAt( t );
							if( enabledAt == false ) {
								while( enabledAt == false ) {
									t = t + Interval;
									if( context.Time < t ) {
										Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}', which has never triggered before, as trigger was disabled on specified time and interval has not passed since" );
										return false;
									}
									enabledAt = EnabledAt( t );
								}
								Log.Write.Debug( "Periodic Trigger", $"Running periodic trigger '{context.TriggerName}', which has never triggered before, at interval after specified time passed" );
								_correctedLastTriggerTime = t;
								return true;
							}
						}
						// Advance to the latest slot that is not one full interval behind now.
						// Start 08:00, interval 1h, now 10:30 gives 08:00, then 09:00, then 10:00;
						// it stops there because 11:00 is not before 10:30.
						_correctedLastTriggerTime = TriggerStartTime;
						while( _correctedLastTriggerTime + Interval < context.Time ) {
							_correctedLastTriggerTime = _correctedLastTriggerTime + Interval;
						}
						Log.Write.Debug( "Periodic Trigger", $"Corrected Last Time set to {_correctedLastTriggerTime.Value.ToLocalTime()} for periodic trigger '{context.TriggerName}'." );
						if( TriggerOnlyBetweenSpecifiedTimes && EnabledAt( _correctedLastTriggerTime.Value ) == false ) {
							Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' as interval has not passed since it was last disabled" );
							return false;
						}
						Log.Write.Debug( "Periodic Trigger", $"Running periodic trigger '{context.TriggerName}', which has never triggered before, because specified time has passed." );
						return true;
					}
					Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}', which has never triggered before, because specified time has not passed." );
					return false;
				}
				// The save time becomes the reference time, so the normal interval check below
				// waits one full interval after the save.
				if( StartTrigger == TriggerStartType.WaitOneIntervalOnSave ) {
					Log.Write.Debug( "Periodic Trigger", $"Setting last trigger since modification date time to last modified time '{context.LastModified.ToLocalTime()}' for periodic trigger '{context.TriggerName}' which has never triggered before and is set to wait one interval." );
					lastTriggeredSinceModification = context.LastModified.ToLocalTime();
				}
			}

			// Outside the daily window nothing fires, whatever the elapsed time.
			if( triggerWindow == false ) {
				return false;
			}

			DateTime lastTriggered = lastTriggeredSinceModification.Value;

			// Strictly greater: exactly one interval after the last trigger does not fire yet.
			if( triggerTime - lastTriggered.ToLocalTime() > Interval ) {
				Log.Write.Debug( "Periodic Trigger", $"Interval has passed for periodic trigger '{context.TriggerName}'. Corrected Last Time: {( _correctedLastTriggerTime == null ? "{never}" : _correctedLastTriggerTime.Value.ToLocalTime().ToString() )}" );

				// The slot is built as last trigger plus whole intervals rather than now, so the
				// schedule stays aligned. Last 10:00, interval 1h, now 12:30 gives 11:00 and then
				// 12:00.
				_correctedLastTriggerTime = lastTriggered.ToUniversalTime() + Interval;

				Log.Write.Debug( "Periodic Trigger", $"Corrected Last Time set to {_correctedLastTriggerTime.Value.ToLocalTime()} for periodic trigger '{context.TriggerName}'." );

				// The Interval > Zero guard keeps this loop from spinning forever when the
				// interval is zero.
				while( Interval > TimeSpan.Zero && _correctedLastTriggerTime + Interval < context.Time ) {
					_correctedLastTriggerTime = _correctedLastTriggerTime + Interval;
				}

				// The slot must itself lie inside the window; otherwise a slot missed during
				// disabled hours would fire late.
				if( TriggerOnlyBetweenSpecifiedTimes && EnabledAt( _correctedLastTriggerTime.Value ) == false ) {
					Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' as interval has not passed since it was last disabled" );
					return false;
				}

				Log.Write.Debug( "Periodic Trigger", $"Corrected Last Time set to {_correctedLastTriggerTime.Value.ToLocalTime()} for periodic trigger '{context.TriggerName}'." );

				Log.Write.Debug( "Periodic Trigger", $"Running periodic trigger '{context.TriggerName}' because interval has passed. Trigger local time is '{triggerTime}'. Local Last Triggered Time Since Modification is '{lastTriggered.ToLocalTime()}'. Interval is '{Interval}'" );
				return true;
			}

			Log.Write.Debug( "Periodic Trigger", $"Not running periodic trigger '{context.TriggerName}' because interval has not passed. Trigger local time is '{triggerTime}'. Local Last Triggered Time Since Modification is '{lastTriggered.ToLocalTime()}'. Interval is '{Interval}'" );
			return false;
		}

		/// <summary>
		/// Compares only local times of day, so the dates of the stored values do not matter. When
		/// enabled is earlier than disabled, the window is [enabled, disabled). Otherwise it wraps
		/// midnight: with 22:00–06:00, 23:00 and 05:00 are enabled and 12:00 is not. When both
		/// times are equal, every time is enabled.
		/// </summary>
		private bool EnabledAt( DateTime dateTime ) {
			var timeOfDay = dateTime.ToLocalTime();
			var enabledFrom = TriggerEnabledFrom.ToLocalTime();
			var disabledFrom = TriggerDisabledFrom.ToLocalTime();

			var disabledFromTimeOfDay = disabledFrom.TimeOfDay;
			var enabledFromTimeOfDay = enabledFrom.TimeOfDay;
			var tod = timeOfDay.TimeOfDay;

			if( enabledFromTimeOfDay < disabledFromTimeOfDay ) {
				return ( tod >= enabledFromTimeOfDay ) && ( tod < disabledFromTimeOfDay );
			}
			return ( tod >= enabledFromTimeOfDay ) || ( tod < disabledFromTimeOfDay );
		}

		/// <summary>
		/// Uses the same local time-of-day ordering as EnabledAt. Equal times add no window text,
		/// which matches EnabledAt treating them as always enabled.
		/// </summary>
		public override string GetDescription( ITriggerDescriptionContext context ) {
			var description = $"Trigger build every {Interval.ToHumanizedSummary()}";
			if( TriggerOnlyBetweenSpecifiedTimes ) {
				var enabledFrom = TriggerEnabledFrom.ToLocalTime();
				var disabledFrom = TriggerDisabledFrom.ToLocalTime();
				if( disabledFrom.TimeOfDay > enabledFrom.TimeOfDay ) {
					description += $" between {TriggerEnabledFrom.ToLocalTime():t} and {TriggerDisabledFrom.ToLocalTime():t}";
				} else if( enabledFrom.TimeOfDay > disabledFrom.TimeOfDay ) {
					description += $" between {TriggerEnabledFrom.ToLocalTime():t} and {TriggerDisabledFrom.ToLocalTime():t} the following day";
				}
			}
			description += ".";
			return description;
		}

		public override string Name => "Periodic Trigger";
		/// <summary>
		/// Sets the next start to the last trigger plus one interval; a null argument clears it,
		/// and TriggerStartTime then reads as now. It also marks the trigger as being edited and
		/// turns off UpdateTriggerStart.
		/// </summary>
		public override void UpdateLastTriggered( DateTime? lastTriggered ) {
			_triggerStartTime = lastTriggered?.AddTicks( Ticks );
			this.Editing = true;
			this.UpdateTriggerStart = false;
		}

		/// <summary>
		/// False after UpdateLastTriggered until the user sets UpdateTriggerStart again.
		/// </summary>
		public override bool ShouldResetLastTriggered => UpdateTriggerStart;
		public override DateTime? CorrectedLastTriggeredTime => _correctedLastTriggerTime;
	}
}

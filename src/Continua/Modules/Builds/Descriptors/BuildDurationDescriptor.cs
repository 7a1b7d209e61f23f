/*
 * Exposes a build's timing as one text value plus four time-span members. The constructor computes
 * the humanized running duration once and passes it to the base as the descriptor's own string
 * value. TryGetMember recomputes each member from the stored build on every lookup, so unfinished
 * builds and stages keep measuring up to DateTime.UtcNow. A null build, including the one left by
 * the parameterless constructor, gives zero for every member.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Descriptors
{
	public class BuildDurationDescriptor : StringValueDescriptor
	{
		private readonly BuildDTO _build;

		public BuildDurationDescriptor()
		{
		}

		public BuildDurationDescriptor( BuildDTO build )
			: base( DefaultDurationText( build ) )
		{
			_build = build;
		}

		private static string DefaultDurationText( BuildDTO build )
		{
			var duration = RunningDuration( build );

			return duration.ToHumanizedSummary();
		}

		private static TimeSpan SinceFirstStageStart( BuildDTO build )
		{
			// Measured from build.Started to Finished if set, otherwise to now; zero when the
			// build or its start time is missing.
			var sinceFirstStageStart = build?.Started == null ? TimeSpan.Zero :
				build.Finished != null ? build.Finished.Value - build.Started.Value :
				DateTime.UtcNow - build.Started.Value;

			return sinceFirstStageStart;
		}

		/// <summary>
		/// Adds up each stage's own span rather than the build's wall-clock span, so gaps between
		/// stages are left out: stages 10:00–10:05 and 10:07–10:10 give 8 minutes, not 10. A stage
		/// with no start adds zero, and one still running counts up to now. Stages must be non-null
		/// whenever build is.
		/// </summary>
		private static TimeSpan RunningDuration( BuildDTO build )
		{
			var totalRunningDuration = TimeSpan.Zero;

			if ( build == null )
			{
				return totalRunningDuration;
			}

			foreach ( var stage in build.Stages )
			{
				var duration = stage.Started == null ? TimeSpan.Zero :
					stage.Finished != null ? stage.Finished.Value - stage.Started.Value :
					DateTime.UtcNow - stage.Started.Value;

				totalRunningDuration += duration;
			}

			return totalRunningDuration;
		}

		private static TimeSpan TotalDuration( BuildDTO build )
		{
			// Same shape as above but counted from Created, so it also covers the time before the
			// build started.
			var totalDuration = build?.Created == null ? TimeSpan.Zero :
				build.Finished != null ? build.Finished.Value - build.Created.Value :
				DateTime.UtcNow - build.Created.Value;

			return totalDuration;
		}

		public override bool TryGetMember( string name, out IDescriptor descriptor )
		{
			descriptor = null;

			// Names match without regard to case; an unknown name leaves descriptor null and
			// returns false.
			switch ( name.ToLower() )
			{
				case "running":
					descriptor = new TimeSpanDescriptor( RunningDuration( _build ), "Text" );
					descriptor.Description = "The period of time that the build has been running on an agent, calculated by totalling the differences between the each stage start time and finished time";

					return true;
				case "onqueue":
					// TimeOnQueue is read as milliseconds, so 90000 becomes 1 minute 30 seconds. A
					// null build or a null value gives zero.
					var timeOnQueue = _build?.TimeOnQueue ?? 0;
					var timeSpan = TimeSpan.FromMilliseconds(timeOnQueue);
					descriptor = new TimeSpanDescriptor(timeSpan, "Text");
					descriptor.Description = "The period of time that the build has been in a Queuing status";

					return true;

				case "sincefirststagestart":
					descriptor = new TimeSpanDescriptor( SinceFirstStageStart( _build ), "Text" );
					descriptor.Description = "The period of time since the first stage of the current build started running on an agent, until the time build finished or the current time";

					return true;

				case "total":
					descriptor = new TimeSpanDescriptor( TotalDuration( _build ), "Text" );
					descriptor.Description = "The total period of time since the build was created, until the time build finished or the current time";

					return true;
			}

			return false;
		}

		public override bool HasMembers()
		{
			return false;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			var memberNames = new List<string>
			{
				"Running",
				"OnQueue",
				"SinceFirstStageStart",
				"Total"
			};

			return memberNames;
		}
	}
}

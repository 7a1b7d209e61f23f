/*
 * Fires a build once, at the first check where the current local time is later than the configured
 * DateTime. The check also needs no recorded trigger since the last edit, so after firing it stays
 * idle until the trigger is edited again. GetDescription shows that single moment.
 */
using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    /// <summary>
    /// Triggers a build once off.
    /// </summary>
    [PlugIn("Time", "Once Off", HelpUrlKey = "OnceOffTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [Serializable]
    public class OnceOffTriggerPlugIn : TriggerPlugIn, IExecutableTriggerPlugin
    {
        private DateTime _datetime;

        [PlugInProperty("General", "Date & Time", Description = "Use the arrow keys or mouse wheel to control the date/time values.", Type = PlugInPropertyType.DateTime, IsRequired = true)]
        public DateTime DateTime
        {
            get
            {
                return _datetime;
            }
            set
            {
                _datetime = value.EnsureUTCTime("DateTime");
            }
        }

        public override bool ExecuteAsynchronously
        {
            get { return false; }
        }

        public bool Execute(ITriggerExecutionContext context)
        {
            // A trigger from before the last edit is ignored, so editing the trigger re-arms it.
            var lastTriggered = context.TriggeredSinceModification ? context.LastTriggered : null;

            // The comparison is strict and in local time on both sides; a check exactly at
            // DateTime does not fire.
            return lastTriggered == null && context.Time.ToLocalTime() > DateTime.ToLocalTime();
        }

        public override string GetDescription(ITriggerDescriptionContext context)
        {
            string time = DateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            // The same timestamp fills both the date marker and the time marker.
            return "Trigger build at <(d)" + time + "> on <(T)" + time + ">.";
        }

        public override string Name
        {
            get
            {
                return "Once Off Trigger";
            }
        }
    }
}

using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A model used for the partial views
    /// </summary>
    public class TriggerModel
    {
        /// <summary>
        /// Constructor for <see cref="TriggerModel"/>
        /// </summary>
        public TriggerModel()
        {
            // A new blank trigger plus an empty plug-in array mean a partial view can render
            // without any null checks.
            Trigger = new TriggerDTO();
            PlugIns = new PlugInDescription[0];
        }

        /// <summary>
        /// Constructor for <see cref="TriggerModel"/>
        /// </summary>
        public TriggerModel(IEnumerable<PlugInDescription> plugIns)
        {
            Trigger = new TriggerDTO();
            // Callers choose the plug-ins shown, while the trigger starts out blank so that a new
            // one can be made.
            PlugIns = plugIns;
        }

        /// <summary>
        /// Constructor for <see cref="TriggerModel"/>
        /// </summary>
        /// <param name="plugIns"></param>
        /// <param name="trigger"></param>
        public TriggerModel(IEnumerable<PlugInDescription> plugIns, TriggerDTO trigger)
        {
            // The given trigger and plug-in list are kept exactly as passed, with no substitution
            // when either is null.
            Trigger = trigger;
            PlugIns = plugIns;
        }

        /// <summary>
        /// The trigger
        /// </summary>
        public TriggerDTO Trigger { get; set; }

        /// <summary>
        /// The PlugInDescriptions
        /// </summary>
        public IEnumerable<PlugInDescription> PlugIns { get; set; }
    }
}

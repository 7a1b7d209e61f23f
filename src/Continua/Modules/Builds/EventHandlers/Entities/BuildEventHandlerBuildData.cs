/*
 * Holds per-build key/value state for one build event handler and converts it to and from a JSON
 * string for storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Continua.Shared.Utils;

namespace Continua.Modules.Builds.EventHandlers.Entities
{
    public class BuildEventHandlerBuildData
    {
        private Dictionary<string, string> _keyValuePairs;

        public BuildEventHandlerBuildData()
        {
            _keyValuePairs = new Dictionary<string, string>();
        }

        public BuildEventHandlerBuildData(int buildId, Guid buildEventHandlerId) : this()
        {
            BuildId = buildId;
            BuildEventHandlerId = buildEventHandlerId;
        }

        [Range(1, Int32.MaxValue)]
        public virtual int Id { get; set; }

        [Range(1, Int32.MaxValue)]
        public virtual int BuildId { get; set; }

        public virtual Guid BuildEventHandlerId { get; set; }

        /// <summary>
        /// Returns the live dictionary, so changes made by callers alter what BuildEventStateStored
        /// later serializes.
        /// </summary>
        public virtual Dictionary<string, string> BuildEventState
        {
            get
            {
                return _keyValuePairs;
            }
        }

        public virtual string BuildEventStateStored
        {
            get
            {
                return ObjectToJson.ToJson(_keyValuePairs);
            }
            set
            {
                // The current dictionary is cleared before parsing, so a reference taken earlier
                // from BuildEventState ends up empty once a stored value replaces it.
                _keyValuePairs.Clear();

                if (String.IsNullOrEmpty(value))
                {
                    return;
                }

                Dictionary<string, string> obj = ObjectToJson.FromJson<Dictionary<string, string>>(value);
                // A null parse result leaves the cleared, empty dictionary in place.
                if (obj != null)
                {
                    _keyValuePairs = obj;
                }
            }
        }
    }
}

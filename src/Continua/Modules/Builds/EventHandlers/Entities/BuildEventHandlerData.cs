/*
 * Stores a build event handler's plug-in as an XML string and rebuilds the plug-in object from
 * that string on first read.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.EventHandlers.Entities
{
    public class BuildEventHandlerData
    {
        private BuildEventHandlerPlugIn _buildEventHandlerPlugIn;

        public BuildEventHandlerData()
        {
        }

        public virtual int Id { get; set; }

        public virtual System.DateTime? LastRun { get; set; }

        [Required]
        public virtual BuildEventHandlerPlugIn PlugIn
        {
            get
            {
                // The deserialized plug-in is cached, so later reads return the same object; a
                // null string gives null and caches nothing.
                if (_buildEventHandlerPlugIn == null)
                {
                    if (PlugInString == null)
                    {
                        return null;
                    }
                    _buildEventHandlerPlugIn = PluginXMLSerializer<BuildEventHandlerPlugIn>.Deserialize(PlugInString);
                }
                return _buildEventHandlerPlugIn;
            }
            set
            {
                _buildEventHandlerPlugIn = value;
                // Serializing on assignment keeps PlugInString in step with the last plug-in set,
                // but later changes to that object reach the string only when the plug-in is set
                // again.
                PlugInString = PluginXMLSerializer<BuildEventHandlerPlugIn>.Serialize(_buildEventHandlerPlugIn);
            }
        }

        [Required]
        [StringLength(10485760)]
        public virtual string PlugInString { get; set; }
    }
}

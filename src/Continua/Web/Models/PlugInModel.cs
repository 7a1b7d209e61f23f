using Continua.API.PlugIns;
using Continua.Plugins.DTO;

namespace Continua.Web.Models
{
    /// <summary>
    /// A plug-in's description with the settings saved for one instance of it, if any.
    /// </summary>
    public class PlugInModel
    {
        public PlugInModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }

        public PlugInDescription PlugInDescription { get; set; }

        public PlugInDTO PlugIn { get; set; }
    }
}

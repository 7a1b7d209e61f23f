using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Contains a list of lists of recent builds for a particular configuration
    /// </summary>
    [DataContract]
    public class ConfigDetailViewDTO : ConfigListViewDTO
    {
        /// <summary>
        /// Adds no members; it exists as a separate contract type over the list view.
        /// </summary>
        public ConfigDetailViewDTO()
        {
        }
    }
}

/*
 * A plain data holder with one boolean setting and no behavior.
 */
using Continua.Plugins.DTO;

namespace Continua.Modules.Builds.Common.Enums
{
    public class ConfigUserData
    {
        /// <summary>
        /// Defaults to false until assigned.
        /// </summary>
        public bool ShowPinned { get; set; }
    }
}

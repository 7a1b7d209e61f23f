/*
 * Adds no members of its own, so it serializes only ConfigViewBaseDTO's data.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigTileViewDTO : ConfigViewBaseDTO
    {
        public ConfigTileViewDTO()
		{
		}
	}
}

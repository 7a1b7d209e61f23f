/*
 * Pairs a version-provider id with the plug-in behind it, as a data contract named
 * VersionProvider.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Plugins.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract(Name = "VersionProvider")]
    public class VersionProviderDTO : DataTransferObject
    {
        public VersionProviderDTO()
        { }

        public VersionProviderDTO(Guid versionProviderId, PlugInDTO plugIn)
            : this(plugIn)
        {
            VersionProviderId = versionProviderId;
            VersionProviderPlugIn = plugIn;
        }

        public VersionProviderDTO(PlugInDTO plugIn)
        {
            VersionProviderPlugIn = plugIn;
        }

        /// <summary>
        /// With EmitDefaultValue false, an id of Guid.Empty is left out of the serialised output,
        /// and IsRequired false lets it be absent on read.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid VersionProviderId { get; set; }

        [DataMember(Order = 2)]
        public PlugInDTO VersionProviderPlugIn { get; set; }

        /// <summary>
        /// Clones the instance of <see cref="VersionProviderDTO"/> using <see cref="PlugInDTO.Clone"/>
        /// </summary>
        /// <returns>A new instance of <see cref="VersionProviderDTO"/></returns>
        public override object Clone()
        {
            // The plug-in is copied through PlugInDTO.Clone. The copy is built by the plug-in-only
            // constructor, so its VersionProviderId is Guid.Empty.
            return new VersionProviderDTO((PlugInDTO)VersionProviderPlugIn.Clone());
        }
    }
}

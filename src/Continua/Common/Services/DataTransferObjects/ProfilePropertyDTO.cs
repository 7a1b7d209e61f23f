/*
 * Pairs a property name with a plug-in transfer object as its value, serialized name first.
 * ProfileDTO holds a list of these.
 */
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Plugins.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProfilePropertyDTO : DataTransferObject
    {
        public ProfilePropertyDTO()
        {
        }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public PlugInDTO Value { get; set; }
    }
}

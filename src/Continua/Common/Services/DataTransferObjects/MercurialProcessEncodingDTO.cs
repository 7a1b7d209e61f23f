/*
 * A serialized pair of a numeric code page and a UseUTF8 flag. Neither value is checked here.
 */
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class MercurialProcessEncodingDTO
    {
        [DataMember(Order = 1)]
        public int CodePage { get; set; }

        [DataMember(Order = 2)]
        public bool UseUTF8 { get; set; }
    }
}

/*
 * Holds a list of profile properties. The constructor creates the list empty, so items can be
 * added straight away.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using System.Collections;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProfileDTO : DataTransferObject
    {
        public ProfileDTO()
            : base()
        {
            Properties = new List<ProfilePropertyDTO>();
        }

        public IList<ProfilePropertyDTO> Properties { get; set; }
    }
}

using System;
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
/// <summary>
/// This is a securableDTO with a project
/// </summary>
    [DataContract]
    public class SecurableEntityWithProjectDTO : SecurableEntityDTO
    {
        #region Public Properties

        /// <summary>
        /// SecurableEntity Project associated with the SecurableEntityDTO
        /// </summary>
        [DataMember( Order = 3 )]
        public SecurableEntityDTO Project { get; set; }
        #endregion

        public SecurableEntityWithProjectDTO()
        {
        }

        /// <summary>
        /// Permissions comes from the base default constructor; Project is left null.
        /// </summary>
        public SecurableEntityWithProjectDTO(Guid id, string name)
        {
            Name = name;
            Id = id;
        }
    }
}

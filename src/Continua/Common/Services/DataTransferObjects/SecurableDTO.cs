/*
 * Base for securable DTOs that supplies a Permissions list, serialized first at order 1 and
 * initialized empty per instance; the setter stores whatever is given, null included.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Constants;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The base class of a Security Data Transfer Object
    /// </summary>
    [DataContract]
    public abstract class SecurableDTO : DataTransferObject, ISecurableDTO
    {
        private IList<PermissionDTO> _permissions = new List<PermissionDTO>();
        protected SecurableDTO() {}

        [DataMember(Order=1)]
        public IList<PermissionDTO> Permissions
        {
            get { return _permissions; }
            set { _permissions = value; }
        }
    }
}

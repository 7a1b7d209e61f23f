/*
 * Declares a settable list of permissions that a securable DTO carries.
 */
using System.Collections.Generic;

namespace Continua.Common.Services.DataTransferObjects
{
    public interface ISecurableDTO
    {
        IList<PermissionDTO> Permissions { get; set; }
    }
}

using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.EntityInterfaces;

namespace Continua.Membership
{
    /// <summary>
    /// Answers and enforces permission checks. Checks without a user are made for the session's
    /// user; checks without a securable are made on the server as a whole.
    /// </summary>
    public interface IAuthorizationManager
    {
        bool HasAllPermissions(params string[] permissions);

        bool HasAllPermissions(ISecurable securable, params string[] permissions);

        bool HasAllPermissions(Guid userId, ISecurable securable, params string[] permissions);

        /// <summary>
        /// Throws a SecurityException when the user lacks any of the permissions.
        /// </summary>
        void EnsureHasAllPermissions(params string[] permissions);

        void EnsureHasAllPermissions(ISecurable securable, params string[] permissions);

        /// <summary>
        /// The permissions the user has on the securable, inherited ones included.
        /// </summary>
        IEnumerable<PermissionDTO> GetEffectivePermissions(Guid userId, ISecurable securable);

        /// <summary>
        /// The permissions the user has on any securable below the project (its configurations).
        /// </summary>
        IEnumerable<PermissionDTO> GetListOfAllPermissionsFromProjectChildSecurables(Guid userId, ISecurable project);
    }
}

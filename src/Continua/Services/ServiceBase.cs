using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Services
{
    /// <summary>
    /// Base of the server's WCF services: the session they run in and its authorization.
    /// </summary>
    public abstract class ServiceBase
    {
        protected readonly ISession _session;
        protected readonly IAuthorizationManager _authorizationManager;

        protected ServiceBase(ISession session, IAuthorizationManager authorizationManager)
        {
            _session = session;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// The session user's effective permissions on the securable, for a DTO to carry.
        /// </summary>
        protected IList<PermissionDTO> UpdatePermissions(ISecurable securable)
        {
            if (securable == null)
                return new List<PermissionDTO>();
            return _authorizationManager.GetEffectivePermissions(_session.Principal.Id, securable).ToList();
        }

        /// <summary>
        /// Sets the session user's effective permissions on the securable on its DTO.
        /// </summary>
        protected void UpdatePermissions(ISecurable securable, ISecurableDTO dto)
        {
            if (dto != null)
                dto.Permissions = UpdatePermissions(securable);
        }

        /// <summary>
        /// The same for a mapping's afterMap, which hands over the source as an object.
        /// </summary>
        protected void UpdatePermissions(object source, ISecurableDTO dto)
        {
            UpdatePermissions(source as ISecurable, dto);
        }

        /// <summary>
        /// Sets the permissions of the build's configuration on the build DTO.
        /// </summary>
        protected void UpdatePermissions(ISecurable configuration, BuildDTO dto)
        {
            if (dto?.Configuration != null)
                dto.Configuration.Permissions = UpdatePermissions(configuration);
        }

        /// <summary>
        /// The address of the client making the current service call.
        /// </summary>
        protected string GetCallingAddress()
        {
            var context = OperationContext.Current;
            if (context == null)
                return null;
            var endpoint = context.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            return endpoint?.Address;
        }
    }
}

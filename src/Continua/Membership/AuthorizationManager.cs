using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Modules.Builds;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;

namespace Continua.Membership
{
    /// <summary>
    /// Works out a user's permissions from the access control lists. A securable inherits from its
    /// parents and from the server-wide list (securable id Guid.Empty): walking down from the
    /// server to the securable, each level adds what its entries for the user, the user's groups
    /// and their roles allow, then drops what they deny. The system user, and whoever holds
    /// Administration.Administrator, has every permission.
    /// </summary>
    internal class AuthorizationManager : IAuthorizationManager
    {
        public static readonly Guid RootSecurableId = Guid.Empty;

        private readonly ISession _session;
        private readonly IAclManager _aclManager;
        private readonly Dictionary<Guid, HashSet<Guid>> _entityIds = new Dictionary<Guid, HashSet<Guid>>();
        private List<PermissionDTO> _allPermissions;

        public AuthorizationManager(ISession session, IAclManager aclManager)
        {
            _session = session;
            _aclManager = aclManager;
        }

        public bool HasAllPermissions(params string[] permissions)
        {
            return HasAllPermissions(_session.Principal.Id, null, permissions);
        }

        public bool HasAllPermissions(ISecurable securable, params string[] permissions)
        {
            return HasAllPermissions(_session.Principal.Id, securable, permissions);
        }

        public bool HasAllPermissions(Guid userId, ISecurable securable, params string[] permissions)
        {
            var held = GetPermissionNames(userId, securable);
            return held == null || permissions.All(held.Contains);
        }

        public void EnsureHasAllPermissions(params string[] permissions)
        {
            EnsureHasAllPermissions(null, permissions);
        }

        public void EnsureHasAllPermissions(ISecurable securable, params string[] permissions)
        {
            var held = GetPermissionNames(_session.Principal.Id, securable);
            var missing = held == null ? new List<string>() : permissions.Where(x => !held.Contains(x)).ToList();
            if (missing.Count == 0)
                return;

            var on = securable == null ? "the server" : securable.GetSecurableType().ToString().ToLower() + " '" + securable.GetSecurableName() + "'";
            throw new SecurityException("The user '" + _session.Principal.UserName + "' does not have the permission '" + string.Join("', '", missing) + "' on " + on + ".");
        }

        public IEnumerable<PermissionDTO> GetEffectivePermissions(Guid userId, ISecurable securable)
        {
            return ToDTOs(GetPermissionNames(userId, securable));
        }

        public IEnumerable<PermissionDTO> GetListOfAllPermissionsFromProjectChildSecurables(Guid userId, ISecurable project)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var configurations = _session.Database.Query<Configuration>().Where(x => x.Project.Id == project.Id && !x.Archived).ToList();
            foreach (var configuration in configurations)
            {
                var held = GetPermissionNames(userId, configuration);
                if (held == null)
                    return ToDTOs(null);
                names.UnionWith(held);
            }
            return ToDTOs(names);
        }

        /// <summary>
        /// The names of the permissions the user holds on the securable (the server when null),
        /// includes expanded; null when the user holds every permission.
        /// </summary>
        private HashSet<string> GetPermissionNames(Guid userId, ISecurable securable)
        {
            if (userId == WellKnownID.User.System)
                return null;

            var entityIds = GetSecurityEntityIds(userId);
            var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var securableId in GetSecurableChain(securable))
            {
                var acl = _aclManager.GetAclForSecurableById(securableId);
                if (acl == null)
                    continue;

                var entries = acl.Entries.Where(x => entityIds.Contains(x.Entity.Id)).ToList();
                var allowed = entries.SelectMany(x => x.Permissions).Where(x => x.AssignmentType == AssignmentType.Allow).Select(x => x.Permission)
                    .Concat(entries.SelectMany(x => x.Roles).SelectMany(x => x.Permissions));
                held.UnionWith(Expand(allowed));
                held.ExceptWith(Expand(entries.SelectMany(x => x.Permissions).Where(x => x.AssignmentType == AssignmentType.Deny).Select(x => x.Permission), false));
            }

            return held.Contains(AdministrationPermissionSet.Administrator) ? null : held;
        }

        /// <summary>
        /// The server, then the securable's ancestors from the top down, then the securable.
        /// </summary>
        private static IEnumerable<Guid> GetSecurableChain(ISecurable securable)
        {
            var chain = new List<Guid>();
            for (var current = securable; current != null && current.GetSecurableType() != SecurableType.Root; current = current.ParentSecurable)
                chain.Insert(0, current.Id);
            chain.Insert(0, RootSecurableId);
            return chain;
        }

        /// <summary>
        /// The user and every group it belongs to, directly or through other groups.
        /// </summary>
        private HashSet<Guid> GetSecurityEntityIds(Guid userId)
        {
            if (_entityIds.TryGetValue(userId, out var ids))
                return ids;

            ids = new HashSet<Guid> { userId };
            var pending = new Queue<SecurityEntity>();
            var user = _session.Database.Get<User>(userId);
            if (user != null)
                pending.Enqueue(user);
            while (pending.Count > 0)
            {
                foreach (var group in pending.Dequeue().Groups)
                {
                    if (ids.Add(group.Id))
                        pending.Enqueue(group);
                }
            }
            _entityIds[userId] = ids;
            return ids;
        }

        /// <summary>
        /// The permissions with those they include, "Category.*" standing for the category's
        /// registered permissions; a deny is not expanded through includes.
        /// </summary>
        private IEnumerable<string> Expand(IEnumerable<string> names, bool withIncludes = true)
        {
            var all = AllPermissions();
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<string>(names.Where(x => !string.IsNullOrEmpty(x)));
            while (pending.Count > 0)
            {
                var name = pending.Pop();
                if (name.EndsWith(".*"))
                {
                    var category = name.Substring(0, name.Length - 2);
                    foreach (var permission in all.Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase)))
                        pending.Push(permission.Name);
                    continue;
                }

                if (!result.Add(name) || !withIncludes)
                    continue;
                foreach (var include in all.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).SelectMany(x => x.Includes))
                    pending.Push(include);
            }
            return result;
        }

        /// <summary>
        /// The registered permissions held, in the order of their sets; every one when names is
        /// null.
        /// </summary>
        private IEnumerable<PermissionDTO> ToDTOs(HashSet<string> names)
        {
            return AllPermissions().Where(x => names == null || names.Contains(x.Name)).ToList();
        }

        /// <summary>
        /// Every permission of the registered permission sets.
        /// </summary>
        private List<PermissionDTO> AllPermissions()
        {
            return _allPermissions ?? (_allPermissions = PermissionSet.GetPermissionSets()
                .SelectMany(set => set.GetPermissions().Select(p => new PermissionDTO(set.Category, p.Name, p.DisplayName, p.Description, p.Includes)))
                .ToList());
        }
    }
}

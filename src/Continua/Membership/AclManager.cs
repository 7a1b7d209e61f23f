using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Membership;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;

namespace Continua.Membership
{
    /// <summary>
    /// The access control lists of the session, on core_accesscontrollist. Lists are read once per
    /// securable and kept until ClearPermissionsCache, since one request checks the same
    /// securables many times.
    /// </summary>
    internal class AclManager : IAclManager
    {
        private readonly ISession _session;
        private readonly Dictionary<Guid, AccessControlList> _acls = new Dictionary<Guid, AccessControlList>();

        public AclManager(ISession session)
        {
            _session = session;
        }

        public AccessControlList GetAclForSecurableById(Guid securableId)
        {
            if (!_acls.TryGetValue(securableId, out var acl))
            {
                acl = _session.Database.Query<AccessControlList>(false).FirstOrDefault(x => x.SecurableId == securableId);
                _acls[securableId] = acl;
            }
            return acl;
        }

        /// <summary>
        /// Adds the entries of one securable's list to another's, as when a project is cloned.
        /// </summary>
        public void CopyAclEntries(Guid fromSecurableId, Guid toSecurableId)
        {
            var from = GetAclForSecurableById(fromSecurableId);
            if (from == null)
                return;

            foreach (var entry in from.Entries.ToList())
                CreateOrUpdateEntry(entry.Entity, toSecurableId, entry.Permissions, entry.Roles, false);
        }

        public void ClearPermissionsCache()
        {
            _acls.Clear();
        }

        /// <summary>
        /// Gives the security entity the permissions and roles on the securable, creating the list
        /// and the entry where there are none. replaceExisting drops what the entry held before;
        /// otherwise the assignments are merged in, a permission already held taking the new
        /// assignment type. Null permissions and roles (names that did not resolve) are skipped.
        /// </summary>
        public void CreateOrUpdateACLEntry(SecurityEntity securityEntity, ISecurable securable, IEnumerable<PermissionAssignment> permissions, IEnumerable<Role> roles, bool replaceExisting, bool saveChanges)
        {
            CreateOrUpdateEntry(securityEntity, securable.Id, permissions, roles, replaceExisting);
            if (saveChanges)
                _session.Database.SaveChanges();
        }

        private void CreateOrUpdateEntry(SecurityEntity securityEntity, Guid securableId, IEnumerable<PermissionAssignment> permissions, IEnumerable<Role> roles, bool replaceExisting)
        {
            var database = _session.Database;
            var acl = GetAclForSecurableById(securableId);
            if (acl == null)
            {
                acl = new AccessControlList { SecurableId = securableId };
                database.Insert(acl);
                _acls[securableId] = acl;
            }

            var entry = acl.Entries.FirstOrDefault(x => x.Entity.Id == securityEntity.Id);
            if (entry == null)
            {
                entry = new AccessControlListEntry { Entity = securityEntity };
                acl.Entries.Add(entry);
            }
            else if (replaceExisting)
            {
                entry.Permissions.Clear();
                entry.Roles.Clear();
            }

            foreach (var permission in (permissions ?? Enumerable.Empty<PermissionAssignment>()).Where(x => x != null).ToList())
            {
                var held = entry.Permissions.FirstOrDefault(x => string.Equals(x.Permission, permission.Permission, StringComparison.OrdinalIgnoreCase));
                if (held != null)
                    held.AssignmentType = permission.AssignmentType;
                else
                    entry.Permissions.Add(new PermissionAssignment(permission.Permission, permission.AssignmentType));
            }

            foreach (var role in (roles ?? Enumerable.Empty<Role>()).Where(x => x != null).ToList())
            {
                if (!entry.Roles.Contains(role))
                    entry.Roles.Add(role);
            }
        }
    }
}

/*
 * Implements the membership operations that sign users in and supply the web's permission pages.
 * It reads users, groups and access control lists from the session's database and through the
 * user, role and access control managers. Each working operation wraps its body in a try block and
 * sends any exception through Fault, which logs unexpected ones and returns the fault to throw.
 * ToPrincipal joins a user's details with the effective permissions from the authorization
 * manager; both principal lookups build their result through it. None of these operations makes a
 * permission check of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Services
{
    /// <summary>
    /// The membership service: signs users in and gives the web their principals, and the users,
    /// groups, roles and access control entries its permission pages show. Operations that
    /// nothing calls are not supported.
    /// </summary>
    internal class MembershipService : ServiceBase, IMembershipService
    {
        /// <summary>
        /// Used only to look users up by user name.
        /// </summary>
        private readonly IUserManager _userManager;
        /// <summary>
        /// Used only for the list of roles as id and name pairs.
        /// </summary>
        private readonly IRoleManager _roleManager;
        /// <summary>
        /// Used only to find the access control list of a securable.
        /// </summary>
        private readonly IAclManager _aclManager;
        /// <summary>
        /// Used only by Fault, to log unexpected errors.
        /// </summary>
        private readonly ILogger _log;

        public MembershipService(ISession session, IAuthorizationManager authorizationManager, IUserManager userManager, IRoleManager roleManager, IAclManager aclManager, ILogger log)
            : base(session, authorizationManager)
        {
            _userManager = userManager;
            _roleManager = roleManager;
            _aclManager = aclManager;
            _log = log;
        }

        public PlugInDTO GetUserNotificationPlugInPreferences(Guid userId, string plugInName) => throw new NotSupportedException();

        public bool IsUserEnabled(Guid id) => throw new NotSupportedException();

        public UserDTO CreateUser(UserDTO userDTO) => throw new NotSupportedException();

        public bool IsAdministrator() => throw new NotSupportedException();

        public UserDTO DeleteUser(Guid id) => throw new NotSupportedException();

        public void ValidateCurrentPassword(UserDTO userDTO, string currentPassword) => throw new NotSupportedException();

        public UserDTO UpdateUser(UserDTO userDTO, string loggedInUserName = null) => throw new NotSupportedException();

        public UserDTO GetUserById(Guid id) => throw new NotSupportedException();

        /// <summary>
        /// The guest user with what the access control lists give it on the server.
        /// </summary>
        public UserPrincipalDTO GetGuestUserPrincipal()
        {
            try
            {
                // A stored guest row wins. Otherwise a guest with the well-known id and fixed
                // names is built in memory and never saved, so the principal still gets whatever
                // the lists grant that id.
                var guest = _session.Database.Get<User>(WellKnownID.User.Guest) ?? new User { Id = WellKnownID.User.Guest, UserName = "guest", FirstName = "Guest", LastName = string.Empty };
                return ToPrincipal(guest);
            }
            catch (Exception ex)
            {
                throw Fault(ex, "getting the guest user");
            }
        }

        public UserDTO GetUserByUserName(string userName) => throw new NotSupportedException();

        /// <summary>
        /// The user with the permissions the access control lists give it on the server.
        /// </summary>
        public UserPrincipalDTO GetUserPrincipalByUserName(string userName)
        {
            try
            {
                // An unknown user name becomes ResourceNotFoundException, which Fault then turns
                // into a fault.
                if (!_userManager.TryGetUserByUserName(userName, out var user))
                    throw new ResourceNotFoundException("user", userName);
                return ToPrincipal(user);
            }
            catch (Exception ex)
            {
                // The user name fills the {0} in the operation text, both in the log and in the
                // fault path.
                throw Fault(ex, "getting user '{0}'", userName);
            }
        }

        public bool GetAnyUsers() => throw new NotSupportedException();

        public IEnumerable<UserDTO> GetUsers() => throw new NotSupportedException();

        public PageableEnumeration<UserDTO> GetUsersPaged(Paging paging) => throw new NotSupportedException();

        public PageableEnumeration<UserDTO> GetApplicationUsers(Shared.Paging paging) => throw new NotSupportedException();

        public void UpdateUserProperty(string propertyName, string propertyValue) => throw new NotSupportedException();

        /// <summary>
        /// Accepts an enabled user whose stored password is the hash of the one given; anything
        /// else comes back as a security fault that does not say which part was wrong.
        /// </summary>
        public AuthenticationResponse Authenticate(string userName, string password)
        {
            try
            {
                // The checks run left to right and stop at the first failure: unknown name,
                // disabled user, no stored password, then a hash mismatch. A user with no stored
                // password can therefore never sign in this way. A null password is hashed as the
                // empty string.
                if (!_userManager.TryGetUserByUserName(userName, out var user) || !user.Enabled || string.IsNullOrEmpty(user.Password) || user.Password != (password ?? string.Empty).Hash())
                    throw new SecurityException("The user name or password is not correct.");
                // Success returns an empty response; nothing in it identifies the user.
                return new AuthenticationResponse();
            }
            catch (Exception ex)
            {
                // The security exception passes through Fault like any other, so the caller gets
                // the same message whichever check failed.
                throw Fault(ex, "authenticating user '{0}'", userName);
            }
        }

        public bool AuthenticateWithLDAP(string userName, string password) => throw new NotSupportedException();

        public AuthenticationResponse AuthenticateAsGuest() => throw new NotSupportedException();

        public bool ResetPassword(string userName, string temporaryPassword, string newPassword, Guid token) => throw new NotSupportedException();

        public void SendTemporaryPassword(string userName, string pageUrl) => throw new NotSupportedException();

        public bool IsEmailConfigured() => throw new NotSupportedException();

        public bool CheckPasswordResetLinkToken(Guid token) => throw new NotSupportedException();

        public GroupDTO CreateGroup(GroupDTO groupDTO) => throw new NotSupportedException();

        public GroupDTO UpdateGroup(GroupDTO groupDTO) => throw new NotSupportedException();

        public GroupDTO DeleteGroup(Guid id, bool deleteSubscriptions = true) => throw new NotSupportedException();

        public PageableEnumeration<GroupDTO> GetGroupsPaged(Paging paging) => throw new NotSupportedException();

        public IEnumerable<GroupDTO> GetGroups() => throw new NotSupportedException();

        public List<string> GetUserGroupMembership(string userName, bool isSid) => throw new NotSupportedException();

        public GroupMembersDTO GetGroupMembers(string groupId, string ldapGroupSid) => throw new NotSupportedException();

        public GroupDTO GetGroupById(Guid id) => throw new NotSupportedException();

        public GroupDTO GetGroupByName(string groupName) => throw new NotSupportedException();

        public RoleDTO CreateRole(RoleDTO roleDTO) => throw new NotSupportedException();

        public RoleDTO UpdateRole(RoleDTO roleDTO) => throw new NotSupportedException();

        public RoleDTO DeleteRole(Guid id) => throw new NotSupportedException();

        public RoleDTO GetRoleById(Guid roleId) => throw new NotSupportedException();

        public RoleDTO GetRoleByName(string roleName) => throw new NotSupportedException();

        public PageableEnumeration<RoleDTO> GetRolesPaged(Paging paging) => throw new NotSupportedException();

        public IEnumerable<EntityDTO> GetRolesAsEntities()
        {
            try
            {
                // The query is materialised with ToList inside the try, so database errors surface
                // here as faults rather than later, when the caller enumerates the result.
                return _roleManager.GetRoles().Select(x => new EntityDTO(x.Id, x.Name)).ToList();
            }
            catch (Exception ex)
            {
                throw Fault(ex, "getting the roles");
            }
        }

        public UserDTO GetUserBySid(string sid) => throw new NotSupportedException();

        public UserPrincipalDTO GetUserPrincipalBySid(string sid) => throw new NotSupportedException();

        public UserDTO GetLdapUser(string usernameOrSid, bool isSid = true) => throw new NotSupportedException();

        public UserDTO RegisterLdapUser(string sid, UserDTO userDTO, bool firstUser = false) => throw new NotSupportedException();

        public string GetListOfLinkedLdapGroups() => throw new NotSupportedException();

        public void RefreshLdap() => throw new NotSupportedException();

        public bool AnyLdapUserExists() => throw new NotSupportedException();

        public bool SyncLdap() => throw new NotSupportedException();

        public ProgressStatus CheckLdapSyncStatus() => throw new NotSupportedException();

        public List<KeyValuePair<string, string>> GetLdapUserNameMatches(string query) => throw new NotSupportedException();

        public List<KeyValuePair<string, string>> GetLdapGroupNameMatches(string query) => throw new NotSupportedException();

        public string GetLdapGroupName(string sid) => throw new NotSupportedException();

        public string GetLdapUserDisplayNameAndUserName(string sid) => throw new NotSupportedException();

        public Dictionary<string, int> GetPasswordPolicy() => throw new NotSupportedException();

        public IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId)
        {
            try
            {
                var acl = _aclManager.GetAclForSecurableById(securableId);
                // A securable with no access control list has no entries; that is an empty result,
                // not an error.
                if (acl == null)
                    return new List<AccessControlListEntryDTO>();

                // These ids may belong to users or to groups, so both tables are searched below.
                var ids = acl.Entries.Select(x => x.Entity.Id).ToList();
                // User full names are filled in first, then group names for the same ids, so a
                // group name would replace a user's. Both queries filter by the id list in the
                // database.
                var names = _session.Database.Query<User>().Where(x => ids.Contains(x.Id)).ToList().ToDictionary(x => x.Id, x => x.FullName);
                foreach (var group in _session.Database.Query<Group>().Where(x => ids.Contains(x.Id)).ToList())
                    names[group.Id] = group.Name;

                // An entity found in neither table keeps a null name. Permissions are split into
                // allowed and denied by assignment type, and the entry's roles are sent as id and
                // name pairs. ToList runs inside the try so that mapping errors become faults.
                return acl.Entries.Select(x => new AccessControlListEntryDTO
                {
                    Id = x.Id,
                    SecurityEntity = new EntityDTO(x.Entity.Id, names.TryGetValue(x.Entity.Id, out var name) ? name : null),
                    AllowedPermissions = x.Permissions.Where(p => p.AssignmentType == AssignmentType.Allow).Select(p => p.Permission).ToList(),
                    DeniedPermissions = x.Permissions.Where(p => p.AssignmentType == AssignmentType.Deny).Select(p => p.Permission).ToList(),
                    Roles = x.Roles.Select(r => new EntityDTO(r.Id, r.Name)).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                // The securable id fills the {0} in the operation text.
                throw Fault(ex, "getting the access control entries of '{0}'", securableId);
            }
        }

        public AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entryDTO) => throw new NotSupportedException();

        public AccessControlListEntryDTO DeleteAclEntry(Guid securableId, Guid id) => throw new NotSupportedException();

        public AccessControlListEntryDTO GetAclEntryById(Guid id) => throw new NotSupportedException();

        public AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entryDTO) => throw new NotSupportedException();

        /// <summary>
        /// The groups and users that access control entries can name, by name. The server's own
        /// system and anonymous users are never listed, nor archived users; the server signs users
        /// in by password only, so users that cannot sign in (disabled) are invalid for it.
        /// </summary>
        public IEnumerable<EntityDTO> GetSecurityEntities(bool includeGroups = true, bool includeUsers = true, bool excludeInvalidUsersForCurrentAuthMode = true)
        {
            try
            {
                var entities = new List<EntityDTO>();
                // Every group is listed when groups are asked for, without any filter.
                if (includeGroups)
                    entities.AddRange(_session.Database.Query<Group>().ToList().Select(x => new EntityDTO(x.Id, x.Name)));
                if (includeUsers)
                {
                    // The query drops archived users and the well-known system and anonymous
                    // users. No other well-known id is excluded here.
                    var users = _session.Database.Query<User>().Where(x => !x.Archived && x.Id != WellKnownID.User.System && x.Id != WellKnownID.User.Anonymous).ToList();
                    // With excludeInvalidUsersForCurrentAuthMode false, disabled users are listed
                    // too; with true, only enabled users are.
                    entities.AddRange(users.Where(x => x.Enabled || !excludeInvalidUsersForCurrentAuthMode).Select(x => new EntityDTO(x.Id, x.FullName)));
                }
                // Groups and users are sorted together by name in the current culture, ignoring
                // case, so groups and users can interleave in the list.
                return entities.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                throw Fault(ex, "getting the users and groups");
            }
        }

        public IEnumerable<PermissionDTO> GetPermissions() => throw new NotSupportedException();

        /// <summary>
        /// The permissions that can be given on a project, as GetPermissionsForConfigurations gives
        /// those of a configuration; creating projects is given on the server alone.
        /// </summary>
        public IEnumerable<PermissionDTO> GetPermissionsForProjects()
        {
            try
            {
                var projects = new ProjectsPermissionSet();
                // Every project permission except Create is returned, each labelled with the
                // category of the project permission set.
                return projects.GetPermissions().Where(x => x.Name != ProjectsPermissionSet.Create).Select(x => new PermissionDTO(projects.Category, x.Name, x.DisplayName, x.Description, x.Includes)).ToList();
            }
            catch (Exception ex)
            {
                throw Fault(ex, "getting the project permissions");
            }
        }

        public bool ValidatePassword(string password) => throw new NotSupportedException();

        public bool IsConfigured() => throw new NotSupportedException();

        public bool LdapIsEnabled() => throw new NotSupportedException();

        public bool HasAdminUsers() => throw new NotSupportedException();

        public void ThrowIfNotConfigured() => throw new NotSupportedException();

        public AuthenticationMode GetAuthMode() => throw new NotSupportedException();

        public AuthConfigurationState GetAuthenticationConfigurationState() => throw new NotSupportedException();

        public IEnumerable<RoleDTO> GetRoles() => throw new NotSupportedException();

        public List<PlugInDTO> GetUserNotificationPreferences(string userName) => throw new NotSupportedException();

        public void UpdateUserNotificationPreferences(Guid userId, Dictionary<string, List<PlugInPropertyDTO>> plugInPropertyDtoDictionary) => throw new NotSupportedException();

        public string GetUserFullName(Guid requestedBy) => throw new NotSupportedException();

        private UserPrincipalDTO ToPrincipal(User user)
        {
            // The enabled flag is copied, so a principal for a disabled user still says it is
            // disabled.
            var principalUser = new PrincipalUserDTO(user.Id, user.UserName, user.FirstName, user.LastName, user.Email) { Enabled = user.Enabled };
            // Permissions come from the authorization manager with a null second argument; the
            // guest and named users go through the same call.
            return new UserPrincipalDTO(principalUser, _authorizationManager.GetEffectivePermissions(user.Id, null).ToList());
        }

        /// <summary>
        /// The fault to send for the exception, logging the unexpected ones.
        /// </summary>
        private Exception Fault(Exception ex, string doing, params object[] args)
        {
            // The operation text is formatted with its arguments only when logging: ("getting user
            // '{0}'", "admin") logs "getting user 'admin'".
            if (!(ex is ContinuaExpectedException))
                _log.Error("Membership Service", "An error occurred while {0}. Details: {1}", string.Format(doing, args), ex.ToDetailedString());
            // The fault is returned rather than thrown, so callers write "throw Fault(...)" and
            // the compiler sees each catch block end in a throw.
            return ex.AsFault();
        }
    }
}

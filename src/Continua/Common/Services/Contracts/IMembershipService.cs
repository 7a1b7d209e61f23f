/*
 * Declares the WCF contract for users, groups, roles, access-control entries, authentication and
 * LDAP directory links. Users are reached by Guid id, by user name or, for directory accounts, by
 * a SID string. ACL entries are created, updated and deleted under the Guid of their securable,
 * while GetAclEntryById takes only the entry id. ResetPassword takes the user name, a temporary
 * password, the new password and a Guid token, and such a token can also be checked on its own
 * through CheckPasswordResetLinkToken. SyncLdap returns a bool, and a ProgressStatus for the sync
 * can be read separately through CheckLdapSyncStatus.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Plugins.DTO;
using Continua.Shared;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IMembershipService
    {
        /// <summary>
        /// Looks up preferences by user id plus plug-in name. GetUserNotificationPreferences
        /// instead takes a user name and returns a list of PlugInDTO.
        /// </summary>
        [OperationContract]
        PlugInDTO GetUserNotificationPlugInPreferences(Guid userId, string plugInName);

        [OperationContract]
        bool IsUserEnabled(Guid id);

        [OperationContract]
        UserDTO CreateUser(UserDTO userDTO);

        [OperationContract]
        bool IsAdministrator();

        [OperationContract]
        UserDTO DeleteUser(Guid id);

        /// <summary>
        /// Returns void, but as a request-reply operation the caller still waits for the reply, so
        /// a fault raised by the service reaches the caller.
        /// </summary>
        [OperationContract]
        void ValidateCurrentPassword(UserDTO userDTO, string currentPassword);

        /// <summary>
        /// loggedInUserName defaults to null only for callers compiled against this interface,
        /// because WCF metadata does not carry the default.
        /// </summary>
        [OperationContract]
        UserDTO UpdateUser(UserDTO userDTO, string loggedInUserName = null);

        [OperationContract]
        UserDTO GetUserById(Guid id);

        [OperationContract]
        UserPrincipalDTO GetGuestUserPrincipal();

        [OperationContract]
        UserDTO GetUserByUserName(string userName);

        [OperationContract]
        UserPrincipalDTO GetUserPrincipalByUserName(string userName);

        [OperationContract]
        bool GetAnyUsers();

        [OperationContract]
        IEnumerable<UserDTO> GetUsers();

        [OperationContract]
        PageableEnumeration<UserDTO> GetUsersPaged(Paging paging);

        [OperationContract]
        PageableEnumeration<UserDTO> GetApplicationUsers(Shared.Paging paging);

        [OperationContract]
        void UpdateUserProperty(string propertyName, string propertyValue);

        /// <summary>
        /// Returns a full AuthenticationResponse, whereas AuthenticateWithLDAP returns only a bool.
        /// </summary>
        [OperationContract]
        AuthenticationResponse Authenticate(string userName, string password);

        [OperationContract]
        bool AuthenticateWithLDAP(string userName, string password);

        [OperationContract]
        AuthenticationResponse AuthenticateAsGuest();

        [OperationContract]
        bool ResetPassword(string userName, string temporaryPassword, string newPassword, Guid token);

        [OperationContract]
        void SendTemporaryPassword(string userName, string pageUrl);

        [OperationContract]
        bool IsEmailConfigured();

        [OperationContract]
        bool CheckPasswordResetLinkToken(Guid token);

        [OperationContract]
        GroupDTO CreateGroup(GroupDTO groupDTO);

        [OperationContract]
        GroupDTO UpdateGroup(GroupDTO groupDTO);

        /// <summary>
        /// deleteSubscriptions defaults to true for callers compiled against this interface, so
        /// leaving it out is not the same as passing false.
        /// </summary>
        [OperationContract]
        GroupDTO DeleteGroup(Guid id, bool deleteSubscriptions = true);

        [OperationContract]
        PageableEnumeration<GroupDTO> GetGroupsPaged(Paging paging);

        [OperationContract]
        IEnumerable<GroupDTO> GetGroups();

        /// <summary>
        /// isSid has no default here, unlike GetLdapUser, so every caller must pass it explicitly.
        /// </summary>
        [OperationContract]
        List<string> GetUserGroupMembership(string userName, bool isSid);

        [OperationContract]
        GroupMembersDTO GetGroupMembers(string groupId, string ldapGroupSid);

        [OperationContract]
        GroupDTO GetGroupById(Guid id);

        [OperationContract]
        GroupDTO GetGroupByName(string groupName);

        [OperationContract]
        RoleDTO CreateRole(RoleDTO roleDTO);

        [OperationContract]
        RoleDTO UpdateRole(RoleDTO roleDTO);

        [OperationContract]
        RoleDTO DeleteRole(Guid id);

        [OperationContract]
        RoleDTO GetRoleById(Guid roleId);

        [OperationContract]
        RoleDTO GetRoleByName(string roleName);

        [OperationContract]
        PageableEnumeration<RoleDTO> GetRolesPaged(Paging paging);

        [OperationContract]
        IEnumerable<EntityDTO> GetRolesAsEntities();

        [OperationContract]
        UserDTO GetUserBySid(string sid);

        [OperationContract]
        UserPrincipalDTO GetUserPrincipalBySid(string sid);

        /// <summary>
        /// The single string carries either a user name or a SID. isSid defaults to true for
        /// callers compiled against this interface.
        /// </summary>
        [OperationContract]
        UserDTO GetLdapUser(string usernameOrSid, bool isSid = true);

        /// <summary>
        /// firstUser defaults to false for callers compiled against this interface.
        /// </summary>
        [OperationContract]
        UserDTO RegisterLdapUser(string sid, UserDTO userDTO, bool firstUser = false);

        [OperationContract]
        string GetListOfLinkedLdapGroups();

        [OperationContract]
        void RefreshLdap();

        [OperationContract]
        bool AnyLdapUserExists();

        [OperationContract]
        bool SyncLdap();

        [OperationContract]
        ProgressStatus CheckLdapSyncStatus();

        /// <summary>
        /// Matches come back as a list of string pairs rather than a dictionary, so their order and
        /// any repeated keys are kept as the service sends them.
        /// </summary>
        [OperationContract]
        List<KeyValuePair<string, string>> GetLdapUserNameMatches(string query);

        [OperationContract]
        List<KeyValuePair<string, string>> GetLdapGroupNameMatches(string query);

        [OperationContract]
        string GetLdapGroupName(string sid);

        [OperationContract]
        string GetLdapUserDisplayNameAndUserName(string sid);

        /// <summary>
        /// The policy comes back as string keys mapped to int values.
        /// </summary>
        [OperationContract]
        Dictionary<string, int> GetPasswordPolicy();

        [OperationContract]
        IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId);

        [OperationContract]
        AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entryDTO);

        [OperationContract]
        AccessControlListEntryDTO DeleteAclEntry(Guid securableId, Guid id);

        [OperationContract]
        AccessControlListEntryDTO GetAclEntryById(Guid id);

        [OperationContract]
        AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entryDTO);

        /// <summary>
        /// All three filters default to true for callers compiled against this interface, so a call
        /// with no arguments passes true for each.
        /// </summary>
        [OperationContract]
        IEnumerable<EntityDTO> GetSecurityEntities(bool includeGroups = true, bool includeUsers = true, bool excludeInvalidUsersForCurrentAuthMode = true);

        [OperationContract]
        IEnumerable<PermissionDTO> GetPermissions();

        [OperationContract]
        IEnumerable<PermissionDTO> GetPermissionsForProjects();

        [OperationContract]
        bool ValidatePassword(string password);

        [OperationContract]
        bool IsConfigured();

        [OperationContract]
        bool LdapIsEnabled();

        [OperationContract]
        bool HasAdminUsers();

        /// <summary>
        /// Returns void, so any outcome the caller sees arrives as a fault. Because this is a
        /// request-reply operation, that fault is delivered to the caller.
        /// </summary>
        [OperationContract]
        void ThrowIfNotConfigured();

        [OperationContract]
        AuthenticationMode GetAuthMode();

        [OperationContract]
        AuthConfigurationState GetAuthenticationConfigurationState();

        [OperationContract]
        IEnumerable<RoleDTO> GetRoles();

        [OperationContract]
        List<PlugInDTO> GetUserNotificationPreferences(string userName);

        /// <summary>
        /// Takes a string-keyed dictionary whose values are lists of PlugInPropertyDTO, so several
        /// sets of properties travel in one call.
        /// </summary>
        [OperationContract]
        void UpdateUserNotificationPreferences(Guid userId,
                                                Dictionary<string, List<PlugInPropertyDTO>> plugInPropertyDtoDictionary);

        [OperationContract]
        string GetUserFullName(Guid requestedBy);
    }
}

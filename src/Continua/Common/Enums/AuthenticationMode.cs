#region Using Directives

using System;

#endregion



namespace Continua.Common.Enums {

    /// <summary>
    /// Defines the method used to authenticate users.
    /// </summary>
    [Serializable]
    public enum AuthenticationMode {

        /// <summary>
        /// Indicates that the user must be a standard Continua user.
        /// </summary>
        Forms,

        /// <summary>
        /// Indicates that the user is on the LDAP server.
        /// </summary>
        LDAP,

        /// <summary>
        /// Indicates that both kinds of users are valid.
        /// </summary>
        Mixed
    }
}

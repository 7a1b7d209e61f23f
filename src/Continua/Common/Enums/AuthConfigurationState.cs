using System;

namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates the state of authentication configuration.
    /// </summary>
    [Serializable]
    public enum AuthConfigurationState {

        /// <summary>
        /// The configuration has not done anything yet.
        /// </summary>
        NotRun,

        /// <summary>
        /// The configuration is currently running.
        /// </summary>
        Running,

        /// <summary>
        /// The configuration completed successfully.
        /// </summary>
        Completed = 3,

        /// <summary>
        /// The refresh did not proceed because no LDAP Administrators 
        /// were created.
        /// </summary>
        NoLdapAdministrators,

        /// <summary>
        /// The refresh encountered an error.
        /// </summary>
        Errored = -1
    }
}

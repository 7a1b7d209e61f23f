/*
 * Maps the authentication element of the Continua section onto typed properties. Every attribute
 * is optional: Mode falls back to Forms and the others return null when absent.
 */
using Continua.Common.Enums;
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class AuthenticationConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("mode", IsRequired = false, DefaultValue = AuthenticationMode.Forms)]
        public AuthenticationMode Mode => (AuthenticationMode)this["mode"];

        [ConfigurationProperty("fqdn", IsRequired = false)]
        public string FQDN => (string)this["fqdn"];

        [ConfigurationProperty("groupsContainer", IsRequired = false)]
        public string GroupsContainer => (string)this["groupsContainer"];

        [ConfigurationProperty("usersContainer", IsRequired = false)]
        public string UsersContainer => (string)this["usersContainer"];

        /// <summary>
        /// The search limits are kept as raw strings and nothing here parses them, so callers must
        /// convert them and handle null or non-numeric text.
        /// </summary>
        [ConfigurationProperty("searchSizeLimit", IsRequired = false)]
        public string SearchSizeLimit => (string)this["searchSizeLimit"];

        [ConfigurationProperty("searchPageSize", IsRequired = false)]
        public string SearchPageSize => (string)this["searchPageSize"];

        [ConfigurationProperty("administratorsGroup", IsRequired = false)]
        public string AdministratorsGroup => (string)this["administratorsGroup"];
    }
}

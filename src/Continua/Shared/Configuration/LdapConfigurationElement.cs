/*
 * Reads the ldap element: enabled defaults to false, while fqdn and administratorsGroup are marked
 * required, so an ldap element that omits either fails to load.
 */
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class LdapConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("enabled", IsRequired = false, DefaultValue = false)]
        public bool Enabled => (bool)this["enabled"];

        [ConfigurationProperty("fqdn", IsRequired = true)]
        public string FQDN => (string)this["fqdn"];

        [ConfigurationProperty("administratorsGroup", IsRequired = true)]
        public string AdministratorsGroup => (string)this["administratorsGroup"];
    }
}

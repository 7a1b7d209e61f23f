/*
 * Root section that groups the service, authentication, LDAP, password policy, database, endpoint,
 * external URL and logger settings. Each is a nested element read on demand from the underlying
 * property bag.
 */
using System;
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class ContinuaConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Properties without IsRequired are optional, and an absent nested element still comes
        /// back as an instance carrying its defaults.
        /// </summary>
        [ConfigurationProperty("service")]
        public ServiceConfigurationElement Service => (ServiceConfigurationElement)this["service"];

        [ConfigurationProperty("authentication")]
        public AuthenticationConfigurationElement Authentication => (AuthenticationConfigurationElement)this["authentication"];

        [ConfigurationProperty("ldap", IsRequired = false)]
        public LdapConfigurationElement Ldap_Deprecated => (LdapConfigurationElement)this["ldap"];

        [ConfigurationProperty("passwordPolicy")]
        public PasswordPolicyConfigurationElement PasswordPolicy => (PasswordPolicyConfigurationElement)this["passwordPolicy"];

        [ConfigurationProperty("database")]
        public DatabaseConfigurationElement Database => (DatabaseConfigurationElement)this["database"];

        [ConfigurationProperty("endpoints")]
        public EndpointsConfigurationElement Endpoints => (EndpointsConfigurationElement)this["endpoints"];


        [ConfigurationProperty("externalurl")]
        [Obsolete("Now using server property instead")]
        public ExternalUrlConfigurationElement ExternalUrl => (ExternalUrlConfigurationElement)this["externalurl"];

        /// <summary>
        /// BasicMap with AddItemName logger means entries are written as logger elements directly
        /// inside loggers, with no add, remove or clear tags. Each entry is keyed by its name
        /// through LoggersConfigurationCollection.
        /// </summary>
        [ConfigurationProperty("loggers")]
        [ConfigurationCollection(typeof(LoggersConfigurationCollection), AddItemName = "logger", CollectionType = ConfigurationElementCollectionType.BasicMap)]
        public LoggersConfigurationCollection Loggers => (LoggersConfigurationCollection)this["loggers"];
    }
}

/*
 * Holds the name and displayName attributes, both marked required and each defaulting to
 * "Continua".
 */
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class ServiceConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, DefaultValue = "Continua")]
        public string Name => (string)this["name"];

        [ConfigurationProperty("displayName", IsRequired = true, DefaultValue = "Continua")]
        public string DisplayName => (string)this["displayName"];
    }
}

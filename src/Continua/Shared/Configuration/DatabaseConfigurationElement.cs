/*
 * Holds one database flag, autoMigrate, which is true unless the attribute sets it to false.
 */
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class DatabaseConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("autoMigrate", IsRequired = false, DefaultValue = true)]
        public bool AutoMigrate => (bool)this["autoMigrate"];
    }
}

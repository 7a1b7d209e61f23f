/*
 * Wraps one optional url attribute, returned as a string with no URL validation here.
 */
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class ExternalUrlConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("url", IsRequired = false)]
        public string Url => (string)this["url"];
    }
}

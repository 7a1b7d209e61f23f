/*
 * Exposes the endpoints element as typed values, each optional and falling back to a fixed default
 * when its attribute is absent.
 */
using Continua.Common.Enums;
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class EndpointsConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Defaults are 9002 for port, localhost for serverHostName, 9000 for serverPort, 9010 for
        /// serverSSHPort and AllowAccessToRepositoryButNotToSettings for standardBehaviour.
        /// Attribute names must match case exactly.
        /// </summary>
        [ConfigurationProperty("port", IsRequired = false, DefaultValue = 9002)]
        public int Port => (int)this["port"];

        [ConfigurationProperty("serverHostName", IsRequired = false, DefaultValue = "localhost")]
        public string ServerHostName => (string)this["serverHostName"];

        [ConfigurationProperty("serverPort", IsRequired = false, DefaultValue = 9000)]
        public int ServerPort => (int)this["serverPort"];

        [ConfigurationProperty("serverSSHPort", IsRequired = false, DefaultValue = 9010)]
        public int ServerSSHPort => (int)this["serverSSHPort"];

        [ConfigurationProperty("standardBehaviour", IsRequired = false, DefaultValue = ServiceEndpointOptions.AllowAccessToRepositoryButNotToSettings)]
        public ServiceEndpointOptions StandardBehaviour => (ServiceEndpointOptions)this["standardBehaviour"];
    }
}

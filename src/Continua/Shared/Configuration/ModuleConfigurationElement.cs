/*
 * Names a module type and a standalone flag that is false by default. GetModuleType resolves Name
 * with Type.GetType and throws when the type cannot be found.
 */
using System;
using System.Configuration;

namespace Continua.Shared.Configuration
{
    public class ModuleConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name => (string)this["name"];

        [ConfigurationProperty("standalone", IsRequired = false, DefaultValue = false)]
        public bool StandAlone => (bool)this["standalone"];

        public Type GetModuleType()
        {
            return Type.GetType(Name, true);
        }
    }
}

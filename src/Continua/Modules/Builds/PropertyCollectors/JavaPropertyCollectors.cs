/*
 * Supplies the built-in property collector definitions for Java, covering the JRE and the JDK at
 * versions 1.6, 1.7 and 1.8. Each definition wraps a RegistryKeyFinderPlugIn configured with a key
 * under HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft, the same key beneath Wow6432Node, the value name
 * JavaHome and the property name Path. The class keeps no state, so each call builds a new list.
 */
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// It has no access modifier, so it is internal, and its single member is static.
    /// </summary>
    class JavaPropertyCollectors
    {
        /// <summary>
        /// Returns six definitions, the three JRE entries first and then the three JDK entries.
        /// Each short name maps to a registry subkey by its version, so Java.JRE8 reads Java
        /// Runtime Environment\1.8 and Java.JDK7 reads Java Development Kit\1.7.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            // Wow64KeyName holds the Wow6432Node path, which is where 64-bit Windows places
            // registry keys written by 32-bit installers. To add a version, copy an entry, give it
            // a new Guid, and change the version in the name and in both key paths. Guid parsing
            // accepts the braces in these strings.
            return new List<PropertyCollectorDefinition>()
            {
                new PropertyCollectorDefinition(new Guid("{08f59e43-2b46-4464-8ca8-121f1940d36e}"),
                    "Java.JRE6", "Java JRE6 Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Runtime Environment\1.6",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Runtime Environment\1.6",
                            ValueName = "JavaHome",
                            PropertyName = "Path"}),
                new PropertyCollectorDefinition(new Guid("{b691474d-7271-4f72-8a3b-5d630204903d}"),
                    "Java.JRE7", "Java JRE7 Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Runtime Environment\1.7",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Runtime Environment\1.7",
                            ValueName = "JavaHome",
                            PropertyName = "Path"}),
                new PropertyCollectorDefinition(new Guid("{5e23062d-2060-4f71-8233-6f05ad95fbdc}"),
                    "Java.JRE8", "Java JRE8 Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Runtime Environment\1.8",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Runtime Environment\1.8",
                            ValueName = "JavaHome",
                            PropertyName = "Path"}),
                new PropertyCollectorDefinition(new Guid("{fabd8921-adc7-4c60-b283-7a36b7f817b2}"),
                    "Java.JDK6", "Java JDK Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Development Kit\1.6",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Development Kit\1.6",
                            ValueName = "JavaHome",
                            PropertyName = "Path"}),
                new PropertyCollectorDefinition(new Guid("{30867bfd-f7cd-40df-8a4e-93f938373f10}"),
                    "Java.JDK7", "Java JDK7 Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Development Kit\1.7",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Development Kit\1.7",
                            ValueName = "JavaHome",
                            PropertyName = "Path"}),
                new PropertyCollectorDefinition(new Guid("{b3346dfb-eca8-4f06-9699-a540d00e2489}"),
                    "Java.JDK8", "Java JDK8 Property Collector.",
                    new RegistryKeyFinderPlugIn()
                        { KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\JavaSoft\Java Development Kit\1.8",
                            Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\JavaSoft\Java Development Kit\1.8",
                            ValueName = "JavaHome",
                            PropertyName = "Path"})
            };
        }
    }
}

/*
 * Supplies the built-in property collector definitions for the .NET Framework, one for each
 * framework release from 2.0 through 4.8. Each definition pairs a literal Guid, a name of the form
 * DotNet.<version>, a description and a DotNetFrameworkPlugIn whose FrameworkVersion is set to the
 * matching enum member. The file holds no state, so every call builds the whole set again.
 */
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// It has no access modifier, so it is internal to its assembly, and its only member is static,
    /// so nothing here needs an instance.
    /// </summary>
    class DotNetFrameWorkPropertyCollectors
    {
        /// <summary>
        /// Returns thirteen definitions in ascending version order. The Guids are literals, so
        /// every call yields definitions with the same identifiers. The plug-in objects are new on
        /// each call, so one caller changing a plug-in's properties does not change another
        /// caller's result.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            // To add a release, append an entry with a new Guid, a name that follows the
            // DotNet.<version> pattern and the matching FrameworkVersion member. The Guid strings
            // mix upper and lower case, which Guid parsing ignores.
            return new PropertyCollectorDefinition[]
            {
                new PropertyCollectorDefinition(new Guid("0a475176-f419-4eb5-87b5-bd1fd0697327"),
                "DotNet.2.0", "Default collector for DotNet 2.0", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet20 }),
                 new PropertyCollectorDefinition(new Guid("9669231d-7bdc-4524-9bbd-ba0592f3a05c"),
                "DotNet.3.5", "Default collector for DotNet 3.5", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet35 }),
                 new PropertyCollectorDefinition(new Guid("2cfe7c41-f144-4cb0-8c2d-929388c80a79"),
                "DotNet.4.0", "Default collector for DotNet 4.0", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet40 }),
                 new PropertyCollectorDefinition(new Guid("0C6F2A05-13B4-425C-8F1D-F80F712ABC9A"),
                "DotNet.4.5", "Default collector for DotNet 4.5", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet45 }),
                 new PropertyCollectorDefinition(new Guid("0DBCAD27-2FEE-4DA7-A4A8-484ACFD88B0C"),
                "DotNet.4.5.1", "Default collector for DotNet 4.5.1", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet451}),
                 new PropertyCollectorDefinition(new Guid("225753F2-FB2A-43B6-BFD8-84D2B6587108"),
                "DotNet.4.5.2", "Default collector for DotNet 4.5.2", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet452 }),
                 new PropertyCollectorDefinition(new Guid("B63373E9-1210-4A2B-940F-02828189FC90"),
                "DotNet.4.6", "Default collector for DotNet 4.6", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet46 }),
                 new PropertyCollectorDefinition(new Guid("CDCD84C7-F6A0-4843-915A-87A7AB98B5EC"),
                "DotNet.4.6.1", "Default collector for DotNet 4.6.1", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet461 }),
                 new PropertyCollectorDefinition(new Guid("D5927725-89B1-4505-99F0-15854E1F18C1"),
                "DotNet.4.6.2", "Default collector for DotNet 4.6.2", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet462 }),
                 new PropertyCollectorDefinition(new Guid("59c77de3-349e-4958-8531-5bdc32f83ef0"),
                "DotNet.4.7", "Default collector for DotNet 4.7", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet47 }),
                 new PropertyCollectorDefinition(new Guid("AF165BAA-26DF-4A9D-A67C-A95A0E6F0EFB"),
                "DotNet.4.7.1", "Default collector for DotNet 4.7.1", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet471 }),
                 new PropertyCollectorDefinition(new Guid("AA55B671-5886-4D03-B1B5-5B94A6234087"),
                "DotNet.4.7.2", "Default collector for DotNet 4.7.2", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet472 }),
                 new PropertyCollectorDefinition(new Guid("1BA5C968-A3BB-48F3-9BEA-3E1867BD42EF"),
                "DotNet.4.8", "Default collector for DotNet 4.8", new DotNetFrameworkPlugIn() { FrameworkVersion = FrameworkVersion .DotNet48 })
            };
        }
    }
}

/*
 * Yields two collector definitions for .NET runtimes, one for ASP.NET Core and one for the Windows
 * Desktop runtime, each named after its plug-in's PackageNamespace.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
    internal class DotNetCorePropertyCollectors
    {

        /// <summary>
        /// As an iterator, this body runs only when the result is enumerated, and each enumeration
        /// creates new plug-in instances. Neither definition passes a runon argument, unlike those
        /// in the other collector files.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
            var aspNetCorePlugIn = new AspNetCoreRuntimePlugIn();
            yield return new PropertyCollectorDefinition(
                    new Guid("e953cdcf-e786-480f-aeef-00e2b7f64977"),
                    aspNetCorePlugIn.PackageNamespace,
                    "Default collector for AspNet Core Runtimes",
                    aspNetCorePlugIn
                );

            var windowsDesktopRuntimePlugIn = new WindowsDesktopRuntimePlugIn();
            yield return new PropertyCollectorDefinition(
                    new Guid("4489330f-9bdb-4938-9380-3a038c92446e"),
                    windowsDesktopRuntimePlugIn.PackageNamespace,
                    "Default collector for WindowsDesktop Runtimes",
                    windowsDesktopRuntimePlugIn
                );
        }
    }
}

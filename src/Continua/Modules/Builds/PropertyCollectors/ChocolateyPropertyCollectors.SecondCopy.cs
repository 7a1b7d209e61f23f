/*
 * Builds two path-finder collectors for chocolatey.bat that differ only in GUID, description and
 * the fourth constructor argument, which marks the second with PropertyCollectorRunOn.Server.
 */
using System;
using System.Collections.Generic;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
	class ChocolateyPropertyCollectors
	{
		public static IEnumerable<PropertyCollector> GetDefaults()
		{
			// Both entries share one name, set RegisterFolder with FolderPropertyName Bin besides
			// Path, and search only %PATH%, so a finder change must be made in both.
			return new List<PropertyCollector>
			{
				new PropertyCollector(
					new Guid( "{1CB70801-5349-4F34-BCE1-842E4308BAB1}" ),
					"Chocolatey.Default",
					"Chocolatey Default Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "chocolatey.bat",
						PropertyName = "Path",
						RegisterFolder = true,
						FolderPropertyName = "Bin",
						SearchPaths = new[] { "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{43E2C122-F58D-4C33-987B-F5634C83CAC3}" ),
					"Chocolatey.Default",
					"Chocolatey Default Server Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "chocolatey.bat",
						PropertyName = "Path",
						RegisterFolder = true,
						FolderPropertyName = "Bin",
						SearchPaths = new[] { "%PATH%" }
					},
					PropertyCollectorRunOn.Server
				)
			};
		}
	}
}

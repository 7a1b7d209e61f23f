/*
 * Returns four path-finder collectors: the Node executable and npm, each once with the
 * constructor's default run location and once with PropertyCollectorRunOn.Server.
 */
using System;
using System.Collections.Generic;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
	class NodeJsPropertyCollectors
	{
		public static IEnumerable<PropertyCollector> GetDefaults()
		{
			// All four carry the same name, so only the GUID and description tell them apart.
			// Every entry lists the same three search paths, the nodejs folder under
			// %PROGRAMFILES% and under %PROGRAMFILES(x86)%, then %PATH%, in that order. The npm
			// entries use the property name NPM rather than Path, so the two finders use different
			// property names.
			return new List<PropertyCollector>
			{
				new PropertyCollector(
					new Guid( "{60EAF12C-FD36-478A-9FAF-04DBD964EBD5}" ),
					"NodeJS.Default",
					"NodeJS Default Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "Node.exe",
						PropertyName = "Path",
						SearchPaths = new[] { @"%PROGRAMFILES%\nodejs", @"%PROGRAMFILES(x86)%\nodejs", "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{D080B95B-99D1-486E-83F2-DBE5D48DF168}" ),
					"NodeJS.Default",
					"Node Package Manager Default Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "npm",
						PropertyName = "NPM",
						SearchPaths = new[] { @"%PROGRAMFILES%\nodejs", @"%PROGRAMFILES(x86)%\nodejs", "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{9B5EF66F-2272-4839-A34D-B20AD80DA7CC}" ),
					"NodeJS.Default",
					"NodeJS Default Server Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "Node.exe",
						PropertyName = "Path",
						SearchPaths = new[] { @"%PROGRAMFILES%\nodejs", @"%PROGRAMFILES(x86)%\nodejs", "%PATH%" }
					},
					PropertyCollectorRunOn.Server
				),
				new PropertyCollector(
					new Guid( "{C106CA43-250F-487E-A5D7-408389002981}" ),
					"NodeJS.Default",
					"Node Package Manager Default Server Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "npm",
						PropertyName = "NPM",
						SearchPaths = new[] { @"%PROGRAMFILES%\nodejs", @"%PROGRAMFILES(x86)%\nodejs", "%PATH%" }
					},
					PropertyCollectorRunOn.Server
				)
			};
		}
	}
}

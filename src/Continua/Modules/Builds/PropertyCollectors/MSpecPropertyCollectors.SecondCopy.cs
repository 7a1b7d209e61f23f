/*
 * Returns four path-finder collectors, one per executable variant, each with PropertyName Path and
 * %PATH% as its only search path.
 */
using System;
using System.Collections.Generic;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
	class MSpecPropertyCollectors
	{
		public static IEnumerable<PropertyCollector> GetDefaults()
		{
			// The dotted names pair a CLR number with a CPU target, and each pair maps to its own
			// executable name, so the AnyCPU and x86 builds for CLR2 and CLR4 are looked for
			// separately. None of the four passes a run-location argument, so unlike the
			// Chocolatey and NodeJs lists there is no server copy, and none sets RegisterFolder.
			return new List<PropertyCollector>
			{
				new PropertyCollector(
					new Guid( "{B5D0CBFF-891C-4518-BCCB-1BBECD7BBDEB}" ),
					"MSpec.Default.CLR2.AnyCPU",
					"MSpec Default CLR2 AnyCPU Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "mspec.exe",
						PropertyName = "Path",
						SearchPaths = new[] { "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{4B92FB66-BA3A-4CA8-83A7-CE88AB1F9572}" ),
					"MSpec.Default.CLR2.x86",
					"MSpec Default CLR2 x86 Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "mspec-x86.exe",
						PropertyName = "Path",
						SearchPaths = new[] { "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{3D304E77-922B-48AE-8F57-005677529343}" ),
					"MSpec.Default.CLR4.AnyCPU",
					"MSpec Default CLR4 AnyCPU Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "mspec-clr4.exe",
						PropertyName = "Path",
						SearchPaths = new[] { "%PATH%" }
					}
				),
				new PropertyCollector(
					new Guid( "{1448575B-44E5-4708-9A4A-50B64042EF88}" ),
					"MSpec.Default.CLR4.x86",
					"MSpec Default CLR4 x86 Property Collector.",
					new PathFinderPlugIn
					{
						Executable = "mspec-x86-clr4.exe",
						PropertyName = "Path",
						SearchPaths = new[] { "%PATH%" }
					}
				)
			};
		}
	}
}

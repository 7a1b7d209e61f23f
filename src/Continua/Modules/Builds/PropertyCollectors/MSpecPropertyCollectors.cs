/*
 * Supplies the built-in MSpec property collector definitions: four of them, one for each
 * executable variant by CLR version and target platform. Each is a PathFinderPlugIn configured to
 * search %PATH% for its executable, with the property name Path.
 */
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.PropertyCollectors
{
	static class MSpecPropertyCollectors
	{
		public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
		{
			var list = new List<PropertyCollectorDefinition>();
			// The name suffix follows the executable: CLR2 AnyCPU uses mspec.exe, and the x86 and
			// CLR4 variants add -x86, -clr4 or both to that base name.
			list.Add(new PropertyCollectorDefinition(new Guid("{B5D0CBFF-891C-4518-BCCB-1BBECD7BBDEB}"), "MSpec.Default.CLR2.AnyCPU",
				"MSpec Default CLR2 AnyCPU Property Collector.", new PathFinderPlugIn()
				{
					Executable = "mspec.exe",
					PropertyName = "Path",
					SearchPaths = new string[] { "%PATH%" }
				}));
			list.Add(new PropertyCollectorDefinition(new Guid("{4B92FB66-BA3A-4CA8-83A7-CE88AB1F9572}"), "MSpec.Default.CLR2.x86",
				"MSpec Default CLR2 x86 Property Collector.", new PathFinderPlugIn()
				{
					Executable = "mspec-x86.exe",
					PropertyName = "Path",
					SearchPaths = new string[] { "%PATH%" }
				}));
			list.Add(new PropertyCollectorDefinition(new Guid("{3D304E77-922B-48AE-8F57-005677529343}"), "MSpec.Default.CLR4.AnyCPU",
				"MSpec Default CLR4 AnyCPU Property Collector.", new PathFinderPlugIn()
				{
					Executable = "mspec-clr4.exe",
					PropertyName = "Path",
					SearchPaths = new string[] { "%PATH%" }
				}));
			list.Add(new PropertyCollectorDefinition(new Guid("{1448575B-44E5-4708-9A4A-50B64042EF88}"), "MSpec.Default.CLR4.x86",
				"MSpec Default CLR4 x86 Property Collector.", new PathFinderPlugIn()
				{
					Executable = "mspec-x86-clr4.exe",
					PropertyName = "Path",
					SearchPaths = new string[] { "%PATH%" }
				}));
			// A new list is built on each call, so a caller may add to it without affecting other
			// callers.
			return list;
		}

	}
}

/*
 * Assembles the default property collectors for the builds module into one flat list. GetDefaults
 * first copies in the lists from NodeJsPropertyCollectors, ChocolateyPropertyCollectors,
 * MSpecPropertyCollectors and RubyPropertyCollectors, then appends one registry-key finder per
 * compiler release. No state is kept, and the outer list is new on each call.
 */
using System;
using System.Collections.Generic;
using Continua.Properties;
using Continua.Properties.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
	internal static class BuildsModulePropertyCollectorFactory
	{
		/// <summary>
		/// Result order follows the calls below: the four helper lists in the order shown here,
		/// then the registry entries in source order.
		/// </summary>
		public static IEnumerable<PropertyCollector> GetDefaults()
		{
			var collectors = new List<PropertyCollector>();
			// AddRange copies the helper's entries in, so the returned list is not the helper's
			// own list.
			collectors.AddRange( NodeJsPropertyCollectors.GetDefaults() );
			collectors.AddRange( ChocolateyPropertyCollectors.GetDefaults() );
			collectors.AddRange( MSpecPropertyCollectors.GetDefaults() );
			collectors.AddRange( RubyPropertyCollectors.GetDefaults() );

			// Each registry entry gives a fixed GUID, a dotted name, a description, and a finder
			// holding the native key plus the same path under Wow6432Node. ValueName RootDir and
			// PropertyName Path are identical in all twelve entries.
			collectors.Add( new PropertyCollector(
								new Guid("{665DF5C2-0B22-4195-8A5B-5DA5E8A4F326}"),
								"Delphi.7",
								"Delphi 7 Property Collector.",
								new RegistryKeyFinderPlugIn
								{
									KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\Delphi\7.0",
									Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\Delphi\7.0",
									ValueName = "RootDir",
									PropertyName = "Path"
								}
							) );
			// Key versions are not derived from the name: this 2005 entry reads BDS\3.0, so each
			// release's key paths are written out in full.
			collectors.Add( new PropertyCollector(
								new Guid("{26F18821-540B-49D4-A182-24468FA2F6D2}"),
								"Delphi.2005",
								"Delphi 2005 Property Collector.",
								new RegistryKeyFinderPlugIn
								{
									KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\3.0",
									Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\3.0",
									ValueName = "RootDir",
									PropertyName = "Path"
								}
							) );
			// Entries from here on put the same settings on one line; when editing, keep the two
			// key paths in step, as they differ only by the Wow6432Node segment.
			collectors.Add( new PropertyCollector( new Guid("{D9A47CBF-A210-43CB-A834-80FBFC9A958D}"), "Delphi.2006", "Delphi 2006 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\4.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\4.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{E08CD064-FB09-4182-A776-6591E5422CFF}"), "Delphi.2007", "Delphi 2007 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\5.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\5.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			// Here the folder under Software changes from the earlier entries, and it changes
			// again at the XE entry; in every entry both key paths use the same folder.
			collectors.Add( new PropertyCollector( new Guid("{ED647A99-6BF7-4E66-B07F-B2E8DAE160D8}"), "Delphi.2009", "Delphi 2009 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\CodeGear\BDS\6.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CodeGear\BDS\6.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{BC255CE0-69A5-42E7-BDFC-9F1B4069F078}"), "Delphi.2010", "Delphi 2010 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\CodeGear\BDS\7.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CodeGear\BDS\7.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{8FBE2D6B-B48D-480B-87DD-842BC481B500}"), "Delphi.XE", "Delphi XE Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\8.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\8.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{8D62A37D-5096-4149-AE6A-7CF72BFBCB83}"), "Delphi.XE2", "Delphi XE2 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\9.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\9.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{34A6D64B-5E1B-4C94-9A94-C3168A83436C}"), "Delphi.XE3", "Delphi XE3 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\10.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\10.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{952E4C77-BA18-4757-A138-815C3B25703C}"), "Delphi.XE4", "Delphi XE4 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\11.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\11.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			collectors.Add( new PropertyCollector( new Guid("{00A2D74E-3E9F-4A79-B85D-4A9105254A4F}"), "Delphi.XE5", "Delphi XE5 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\12.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\12.0", ValueName = "RootDir", PropertyName = "Path" } ) );
			// Key numbers are listed, not counted up, so adding a release means a new line with a
			// new GUID, new names and both key paths.
			collectors.Add( new PropertyCollector( new Guid("{13464605-7994-4ABF-A98A-4190C5358EA6}"), "Delphi.XE6", "Delphi XE6 Property Collector.", new RegistryKeyFinderPlugIn { KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\14.0", Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\14.0", ValueName = "RootDir", PropertyName = "Path" } ) );

			// Nothing is sorted or de-duplicated, so names repeated inside the helper lists stay
			// repeated.
			return collectors;
		}
	}
}

/*
 * Lists registry-based collectors for Delphi installations, one per release from Delphi 7 to
 * Delphi 13. Each definition reads the RootDir value from that release's registry key and exposes
 * it as the Path property on build agents. The key is given both as the native path and as its
 * Wow6432Node path, the registry view where 32-bit software is recorded on 64-bit Windows.
 * GetDefaults builds a new list with fresh plug-in instances on every call, ordered from the
 * oldest release to the newest.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// Only the static GetDefaults member is declared, so callers use it without creating an
    /// instance. The factory reaches it as DelphiPropertyCollectors.GetDefaults().
    /// </summary>
    internal class DelphiPropertyCollectors
    {
        /// <summary>
        /// Returns 22 definitions whose names run Delphi.7, Delphi.2005 and so on up to Delphi.13.
        /// Each name is distinct and paired with its own fixed Guid. The vendor folder in the
        /// registry path follows the release: Borland\Delphi\7.0 for Delphi 7, Borland\BDS 3.0 to
        /// 5.0 for 2005 to 2007, CodeGear\BDS 6.0 and 7.0 for 2009 and 2010, and Embarcadero\BDS
        /// from 8.0 upward for XE onward.
        /// </summary>
        public static IEnumerable<PropertyCollectorDefinition> GetDefaults()
        {
           // The BDS version numbers step by one from XE at 8.0 to Delphi 12 at 23.0, except that
           // no entry uses 13.0: XE5 reads 12.0 and XE6 reads 14.0. The last entry reads 37.0. The
           // later Guids are written without braces, and the Guid string constructor accepts both
           // forms, so the braces do not change the parsed value. A new release takes a definition
           // with a new Guid, a distinct name, both key paths for its version, and the same
           // ValueName and PropertyName.
           return new List<PropertyCollectorDefinition>
           {
               new PropertyCollectorDefinition(
           new Guid("{665DF5C2-0B22-4195-8A5B-5DA5E8A4F326}"),
           "Delphi.7",
           "Delphi 7 Property Collector.",
           new RegistryKeyFinderPlugIn
           {
               KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\Delphi\7.0",
               Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\Delphi\7.0",
               ValueName = "RootDir",
               PropertyName = "Path"
           },
           runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
           new Guid("{26F18821-540B-49D4-A182-24468FA2F6D2}"),
           "Delphi.2005",
           "Delphi 2005 Property Collector.",
           new RegistryKeyFinderPlugIn
           {
               KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\3.0",
               Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\3.0",
               ValueName = "RootDir",
               PropertyName = "Path"
           },
           runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
           new Guid("{D9A47CBF-A210-43CB-A834-80FBFC9A958D}"),
           "Delphi.2006",
           "Delphi 2006 Property Collector.",
           new RegistryKeyFinderPlugIn
           {
               KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\4.0",
               Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\4.0",
               ValueName = "RootDir",
               PropertyName = "Path"
           },
           runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
           new Guid("{E08CD064-FB09-4182-A776-6591E5422CFF}"),
           "Delphi.2007",
           "Delphi 2007 Property Collector.",
           new RegistryKeyFinderPlugIn
           {
               KeyName = @"HKEY_LOCAL_MACHINE\Software\Borland\BDS\5.0",
               Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Borland\BDS\5.0",
               ValueName = "RootDir",
               PropertyName = "Path"
           },
           runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
           new Guid("{ED647A99-6BF7-4E66-B07F-B2E8DAE160D8}"),
           "Delphi.2009",
           "Delphi 2009 Property Collector.",
           new RegistryKeyFinderPlugIn
           {
               KeyName = @"HKEY_LOCAL_MACHINE\Software\CodeGear\BDS\6.0",
               Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CodeGear\BDS\6.0",
               ValueName = "RootDir",
               PropertyName = "Path"
           },
           runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{BC255CE0-69A5-42E7-BDFC-9F1B4069F078}"),
            "Delphi.2010",
            "Delphi 2010 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\CodeGear\BDS\7.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\CodeGear\BDS\7.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{8FBE2D6B-B48D-480B-87DD-842BC481B500}"),
            "Delphi.XE",
            "Delphi XE Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\8.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\8.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{8D62A37D-5096-4149-AE6A-7CF72BFBCB83}"),
            "Delphi.XE2",
            "Delphi XE2 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\9.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\9.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{34A6D64B-5E1B-4C94-9A94-C3168A83436C}"),
            "Delphi.XE3",
            "Delphi XE3 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\10.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\10.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{952E4C77-BA18-4757-A138-815C3B25703C}"),
            "Delphi.XE4",
            "Delphi XE4 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\11.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\11.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{00A2D74E-3E9F-4A79-B85D-4A9105254A4F}"),
            "Delphi.XE5",
            "Delphi XE5 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\12.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\12.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{13464605-7994-4ABF-A98A-4190C5358EA6}"),
            "Delphi.XE6",
            "Delphi XE6 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\14.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\14.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("{57DDFA08-2597-4327-B493-7E80856C12CB}"),
            "Delphi.XE7",
            "Delphi XE7 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\15.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\15.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("5A7654F1-01B1-44F0-9DAF-15FEB004F935"),
            "Delphi.XE8",
            "Delphi XE8 Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\16.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\16.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("35C08067-7AA2-4086-8E16-46BD73674B0C"),
            "Delphi.10.Seattle",
            "Delphi 10 Seattle Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\17.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\17.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

              new PropertyCollectorDefinition(
            new Guid("FE209816-3022-4053-AF34-C376814FAFDA"),
            "Delphi.10.1.Berlin",
            "Delphi 10.1 Berlin Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\18.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\18.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("E7940D7F-62D0-4D05-9878-840ECEF1B1AA"),
            "Delphi.10.2.Tokyo",
            "Delphi 10.2 Tokyo Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\19.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\19.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("7FF0099D-03B7-43A8-9F60-E1459822067E"),
            "Delphi.10.3.Rio",
            "Delphi 10.3 Rio Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\20.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\20.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("4F318DE8-FCCD-45F6-9EB4-C2773C083DAF"),
            "Delphi.10.4.Sydney",
            "Delphi 10.4 Sydney Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\21.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\21.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("24A64CC3-41DB-4B66-B37A-585BEF5B37A4"),
            "Delphi.11.Alexandria",
            "Delphi 11 Alexandria Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\22.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\22.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("B79BB2D5-5871-4455-9060-7DA4DF925783"),
            "Delphi.12.Athens",
            "Delphi 12 Athens Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\23.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\23.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),

               new PropertyCollectorDefinition(
            new Guid("C681A418-7B57-417D-9777-1C9F983F5E43"),
            "Delphi.13",
            "Delphi 13 Athens Property Collector.",
            new RegistryKeyFinderPlugIn
            {
                KeyName = @"HKEY_LOCAL_MACHINE\Software\Embarcadero\BDS\37.0",
                Wow64KeyName = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Embarcadero\BDS\37.0",
                ValueName = "RootDir",
                PropertyName = "Path"
            },
            runon: PropertyCollectorRunOn.Agent),
           };
        }

        
    }
}

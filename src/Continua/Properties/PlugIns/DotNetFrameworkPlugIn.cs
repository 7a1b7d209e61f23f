#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Continua.Common;
using Continua.Properties.PlugIns.Generated;
using Continua.Querying;
using Continua.Querying.Descriptors;
using Continua.Shared.Exceptions;
using Continua.API.PlugIns;
using Microsoft.Win32;

#endregion Using Directives

namespace Continua.Properties.PlugIns
{
	/// <summary>
	/// Plug-in to find the path of the specified .NET Framework version.
	/// </summary>
	[Serializable]
	[PlugIn( "Compilers", "DotNetFramework" )]
	public class DotNetFrameworkPlugIn : PropertyCollectorPlugIn
	{
		#region Properties
		/// <summary>
		/// The version of the .NET framework
		/// </summary>
		[DataMember( Order = 1 )]
		[PlugInProperty( "Behaviour", "Framework Version", Default = "DotNet40", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ) )]
		public FrameworkVersion FrameworkVersion { get; set; }
		#endregion

		#region PropertyCollectorPlugIn Members
		/// <summary>
		/// Gets the names of the properties returned by this plug-in.
		/// </summary>
		/// <returns>The property names</returns>
		public override IEnumerable<string> GetPropertyNames()
		{
			// Each path is published twice, under the Framework* name and the Path* name, so both
			// names resolve to the same folder.
			return new[] { "FrameworkPath", "FrameworkPathX86", "FrameworkPathX64", "Path", "PathX86", "PathX64" };
		}

		/// <summary>
		/// Gets the property values
		/// </summary>
		/// <param name="namespace">The namespace</param>
		/// <returns>The found property values</returns>
		public override IList<PropertyInfo> GetPropertyValues( string @namespace )
		{
			List<PropertyInfo> properties = new List<PropertyInfo>();

			// The platform is missing from the list if its folder does not exist. For example, a
			// 32-bit OS has no Framework64, so the X64 pair is absent.
			string path = GetFrameworkPath( FrameworkVersion, Platform.Default );
			if( Directory.Exists( path ) )
			{
				properties.Add( new PropertyInfo( @namespace, "FrameworkPath", path ) );
				properties.Add( new PropertyInfo( @namespace, "Path", path ) );
			}

			path = GetFrameworkPath( FrameworkVersion, Platform.X86 );
			if( Directory.Exists( path ) )
			{
				properties.Add( new PropertyInfo( @namespace, "FrameworkPathX86", path ) );
				properties.Add( new PropertyInfo( @namespace, "PathX86", path ) );
			}

			path = GetFrameworkPath( FrameworkVersion, Platform.X64 );
			if( Directory.Exists( path ) )
			{
				properties.Add( new PropertyInfo( @namespace, "FrameworkPathX64", path ) );
				properties.Add( new PropertyInfo( @namespace, "PathX64", path ) );
			}
			return properties;
		}
		#endregion

		#region PlugIn Members

		/// <summary>
		/// The description of this <see cref="PropertyCollectorPlugIn">PropertyCollector's</see> function.
		/// </summary>
		public override string Description
		{
			// Uses the enum name, for example "Find the tools and framework path for DotNet40".
			get { return "Find the tools and framework path for " + FrameworkVersion; }
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Get the DotNet Framework Path based on the item requested.
		/// </summary>
		/// <param name="version">The FrameworkVersion enum</param>
		/// <param name="platform">The chosen platform</param>
		/// <returns>The path of the requested version</returns>
		public static string GetFrameworkPath( FrameworkVersion version, Platform platform )
		{
			// Builds the path only and does not check that it exists. Callers test it with
			// Directory.Exists.
			string frameworkFolderPath = null;

			switch( platform )
			{
				case Platform.X86:
					frameworkFolderPath = "Framework";
					break;
				case Platform.X64:
					frameworkFolderPath = "Framework64";
					break;
				default:
					// Default follows the OS bitness, not the process bitness, so on a 64-bit OS
					// it points to Framework64 even for a 32-bit process.
					frameworkFolderPath = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
					break;
			}

			// For example, C:\Windows plus Microsoft.NET plus Framework64 gives
			// C:\Windows\Microsoft.NET\Framework64.
			string dotNetFramework = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Windows ), "Microsoft.NET", frameworkFolderPath );
			
			// The folder names must match the installed framework folders exactly, for example
			// v4.0.30319 for DotNet40.
			switch( version )
			{
				case FrameworkVersion.DotNet20:
					return System.IO.Path.Combine( dotNetFramework, "v2.0.50727" );
				case FrameworkVersion.DotNet35:
					return System.IO.Path.Combine( dotNetFramework, "v3.5" );
				case FrameworkVersion.DotNet40:
					return System.IO.Path.Combine( dotNetFramework, "v4.0.30319" );
			}
			// Any other version throws instead of returning null, so callers passing a new enum
			// value must be ready for it.
			throw new NotSupportedException( string.Format( "The framework version '{0}' is not supported.", version ) );
		}
		#endregion

		/// <summary>
		/// The descriptor wraps this instance for queries and display.
		/// </summary>
		public override IHierarchicalDescriptor GetDescriptor( string @namespace )
		{
			return new DotNetFrameworkDescriptor( @namespace, this );
		}
	}

	/// <summary>
	/// Represents a DotNetFrameworkPlugIn in a form suitable for use in queries and for presentation to the user.
	/// </summary>
	/// <seealso cref="DotNetFrameworkPlugIn" />
	public class DotNetFrameworkDescriptor : PropertyCollectorDescriptor<DotNetFrameworkPlugIn>
	{
		/// <summary>
		/// Instantiates a new DotNetFrameworkDescriptor
		/// </summary>
		/// <param name="namespace">The namespace of comming properties</param>
		/// <param name="plugin">The plugin to hold</param>
		public DotNetFrameworkDescriptor( string @namespace, DotNetFrameworkPlugIn plugin ) : base( @namespace, plugin, ( n, p ) => new DotNetFrameworkDescriptor( n, p ) )
		{
		}
	}
}

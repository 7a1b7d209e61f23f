/*
 * This configures the inherited DotNetCoreBasePlugIn logic for the WindowsDesktop.App runtime. The
 * overrides supply the log name, the package name, the property namespace and a relative root
 * path.
 */
using System;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	/// <summary>Property Collector plugin that gets path information for all versions of the .NET Windows Desktop Runtime.</summary>
	[Serializable]
	[PlugIn("Compilers", "WindowsDesktopRuntime")]
	[PlugInCategoryDescription("Behaviour", "Gets the paths for all versions of the Microsoft WindowsDesktop Runtime.")]
	public class WindowsDesktopRuntimePlugIn : DotNetCoreBasePlugIn
	{
		public WindowsDesktopRuntimePlugIn()
		{
			// This presets the Version value before any caller configures the instance.
			Version = "All";
		}
		protected override string PlugInName => "WindowsDesktop.App Runtime PlugIn";

		protected override string PackageName => "WindowsDesktop.App runtime";

		public override string BaseNamespace => "WindowsDesktop.App";

		protected override string RootPath => @"dotnet\shared\Microsoft.WindowsDesktop.App";

		protected override string ExpectedFileName => string.Empty;
	}
}

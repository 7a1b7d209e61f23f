using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
	[Serializable]
	[PlugIn("Compilers", "VSTestPlugin")]
	[PlugInCategoryDescription("Options", "Gets the paths for the specified version of VSTest")]
	public class VSTestPlugIn : VisualStudioPluginBase
	{
		[DataMember(Order = 1)]
		[PlugInProperty("Options", "Version", Default = "VS2019",
			Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public VSTestVersion Version { get; set; }

		/// <summary>Gets a value indicating whether [pre VS2008].</summary>
		/// <value><c>true</c> if [pre VS2008]; otherwise, <c>false</c>.</value>
		protected override bool PreVs2008
		{
			get { return false; }
		}

		/// <summary>Gets the name of the version.</summary>
		/// <value>The name of the version.</value>
		protected override string VersionName
		{
			get { return Version.ToString(); }
		}

		/// <summary>Gets the version key.</summary>
		/// <value>The version key.</value>
		protected override string VersionKey
		{
			get
			{
				// A Version outside the cases returns an empty key, so GetPropertyValues returns
				// no properties.
				string key = string.Empty;

				switch (Version)
				{
					case VSTestVersion.VS2012:
						key = @"11.0";
						break;
					case VSTestVersion.VS2013:
						key = @"12.0";
						break;
					case VSTestVersion.VS2015:
						key = @"14.0";
						break;
					case VSTestVersion.VS2017:
						// 15.0 and above are located by release folder and edition, not only
						// through the registry.
						key = @"15.0";
						break;
					case VSTestVersion.VS2019:
						key = @"16.0";
						break;
					case VSTestVersion.VS2022:
						key = @"17.0";
						break;
					case VSTestVersion.VS2026:
						key = @"18.0";
						break;
				}

				return key;
			}
		}

		/// <summary>Gets the sub folders.</summary>
		/// <value>The subolders.</value>
		protected override string SubFolders => @"\CommonExtensions\Microsoft\TestWindow" + "|" + @"\Extensions\TestPlatform";

		/// <summary>Gets the name of the executable file.</summary>
		/// <value>The name of the executable file.</value>
		protected override string ExecutableFileName => "vstest.console.exe";

		/// <summary>Gets the descriptor for the property collector.</summary>
		/// <param name="namespace">The namespace.</param>
		/// <returns>IHierarchicalDescriptor.</returns>
		public override IHierarchicalDescriptor GetDescriptor(string @namespace)
		{
			return new VSTestDescriptor(@namespace, this);
		}
	}
}

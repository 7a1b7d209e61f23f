/*
 * Builds the argument list for a NuGet "install" run from this action's settings, and checks those
 * settings before a run. GetCommandLine expands each setting through the stepping context and
 * skips any value that comes out blank. It anchors directory paths to the workspace, and adds the
 * dependency-version and framework switches only when CheckVersionGreaterThanOrEqualTo reports 4.4
 * or later. Validate works on the raw, unexpanded properties and throws on the first problem
 * before deferring to the base class.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
	[DataContract]
	[PlugIn( "Package Managers", "NuGet Install", DefaultInstanceName = "NuGet Install [${PackageID}]", HelpUrlKey = "NuGetInstallActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources" )]
	[PlugInGroupOrder( "Download", 2 )]
	[PlugInGroupOrder( OrderConstants.PluginPropertyGroup_Settings, 2 )]
	[PlugInGroupOrder( OrderConstants.PluginPropertyGroup_Options, 3 )]
	[PlugInGroupOrder( OrderConstants.PluginPropertyGroup_Environment, 4 )]
	public class NuGetInstallAction : NuGetDownloadActionBase
    {
        #region Constructors

        public NuGetInstallAction()
        {
            // Default to true, same as restore action.
            EnablePackageRestore = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Holds either a single package ID or a config file path. GetCommandLine passes it as the
        /// first positional argument after "install", unquoted.
        /// </summary>
        [DataMember]
        [PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Package ID / Config File", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text,
            Expandable = true, Description = "The ID of the NuGet package to install or the path to a package.config file that lists the packages to install.", PlaceHolderText = "MyPackage" )]
        public string PackageID { get; set; }

        [DataMember]
        [PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Output Directory", Order = 2, IsRequired = true, Type = PlugInPropertyType.Text,
			Expandable = true, Description = "Specify the directory to which the packages will be installed. [-OutputDirectory]", PlaceHolderText = @"$Workspace$\MyApp" )]
		public string OutputDirectory { get; set; }

		[DataMember]
		[PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Solution Directory", Order = 3, IsRequired = false, Type = PlugInPropertyType.Text,
			Expandable = true, Description = "Solution root for package restore. [-SolutionDirectory]", PlaceHolderText = @"$Workspace$\Solution" )]
		public string SolutionDirectory { get; set; }

		[DataMember]
		[PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Version", Order = 4, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text,
			Expandable = true, Description = "The version of the package to install. [-Version]", PlaceHolderText = "1.0" )]
		public string Version { get; set; }

        /// <summary>
        /// Lowest is the default and is never written to the command line.
        /// </summary>
        [DataMember]
        [PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Dependency Version", Order = 2, Group = OrderConstants.PluginPropertyGroup_Settings, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ),
            Description = "The version to use for any dependency packages. [-DependencyVersion]",
            HoverInformation = "<dl>\r\n\t\t\t\t<dt>Lowest:</dt>\r\n\t\t\t\t<dd>the lowest version (default)</dd>\r\n\t\t\t\t<dt>HighestPatch:</dt>\r\n\t\t\t\t<dd>the version with the lowest major, lowest minor, highest patch</dd>\r\n\t\t\t\t<dt>HighestMinor:</dt>\r\n\t\t\t\t<dd>the version with the lowest major, highest minor, highest patch</dd>\r\n\t\t\t\t<dt>Highest:</dt>\r\n\t\t\t\t<dd>the highest version</dd>\r\n\t\t\t</dl>",
            Default = nameof( NuGetDependencyVersion.Lowest ) )]
	    [VisibilityRule( "NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[1-3](?:\..*)?|4(?:\.[0-3](?:\..*)?)?)$", UseTag = true )]
		public NuGetDependencyVersion DependencyVersion { get; set; }

		[DataMember]
		[PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Framework", Order = 3, Group = OrderConstants.PluginPropertyGroup_Settings, Type = PlugInPropertyType.Text, Description = "Target framework used for selecting dependencies. Defaults to 'Any' if not specified. [-Framework]", Expandable = true,
			PlaceHolderText = "netcoreapp2.2" )]
	    [VisibilityRule( "NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[1-3](?:\..*)?|4(?:\.[0-3](?:\..*)?)?)$", UseTag = true )]
		public string Framework { get; set; }

		[DataMember]
		[PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Exclude version in folder name. [-ExcludeVersion]", Order = 4, Type = PlugInPropertyType.Boolean, Group = OrderConstants.PluginPropertyGroup_Settings )]
		public bool ExcludeVersion { get; set; }

		[DataMember]
		[PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Install prerelease packages. [-Prerelease]", Order = 5, Type = PlugInPropertyType.Boolean, Group = OrderConstants.PluginPropertyGroup_Settings )]
        public bool Prerelease { get; set; }

        [DataMember]
        [PlugInProperty( OrderConstants.PluginPropertyGroup_Settings, "Require consent", Order = 6, Description = "Checks if package restore consent is granted before restoring a package. [-RequireConsent]", Type = PlugInPropertyType.Boolean, Default = "False", Group = OrderConstants.PluginPropertyGroup_Settings )]
		public bool RequireConsent { get; set; }

		#endregion

		#region Overrides

		protected override ProcessArguments GetCommandLine( IBuildSteppingContext context )
		{
			// Arguments are added in a fixed order: the "install" verb, the package ID, the global
			// arguments, then the options and flags.
			var commandLine = new ProcessArguments();

		    commandLine.Add( "install" );

            // ExpandStringWithMask yields both the expanded value and a masked form. The masked
            // form is passed along so the logged command line can differ from what is run.
            var packageId = context.ExpandStringWithMask( PackageID, "Package ID / Config File" );
            if ( !string.IsNullOrWhiteSpace( packageId.Value ) )
            {
                commandLine.Add( packageId.Value, QuoteType.Never, false, SecretType.None, packageId.MaskedValue );
            }

            // Placed after the package ID so that "install <package>" stays ahead of any switches.
            AddGlobalCommandLineArguments( context, commandLine );

            // Expansion can still yield a blank string even though Validate requires a non-blank
            // raw value. The argument is therefore added only when the anchored result has text.
            var outputDirectory = context.AnchorPathToWorkspace( context.ExpandSafeString( OutputDirectory, "Output Directory" ) );
            if ( !string.IsNullOrWhiteSpace( outputDirectory ) )
            {
                commandLine.AddWithValue( "-OutputDirectory", outputDirectory );
            }

            // The version is always quoted, so a value such as 1.0-beta reaches NuGet as a single
            // argument.
            var version = context.ExpandStringWithMask( Version, "Version" );
            if ( !string.IsNullOrWhiteSpace( version.Value ) )
            {
                commandLine.AddWithValue( "-Version", version.Value, QuoteType.Always, false, SecretType.None, version.MaskedValue );
            }

            // Unlike the output directory, this path is anchored only after the blank check,
            // because the setting is optional.
            var solutionDirectory = context.ExpandSafeString( SolutionDirectory, "Solution Directory" );
            if ( !string.IsNullOrWhiteSpace( solutionDirectory ) )
            {
                var solutionDirectoryResolved = context.AnchorPathToWorkspace( solutionDirectory );
                commandLine.AddWithValue( "-SolutionDirectory", solutionDirectoryResolved );
            }

		    // Both switches are omitted entirely for older NuGet versions, even when
		    // DependencyVersion or Framework is set.
		    if ( CheckVersionGreaterThanOrEqualTo( "4.4" ) )
		    {
		        if ( DependencyVersion != NuGetDependencyVersion.Lowest )
		        {
		            // Enum.GetName gives the member name as the switch value, so HighestMinor
		            // produces "-DependencyVersion HighestMinor".
		            commandLine.AddWithValue( "-DependencyVersion", Enum.GetName( typeof(NuGetDependencyVersion), DependencyVersion ), QuoteType.Never );
		        }
                
                var frameworkMask = context.ExpandStringWithMask( Framework, "Framework" );
                if ( !string.IsNullOrWhiteSpace( frameworkMask.Value ) )
                {
                    commandLine.AddWithValue( "-Framework", frameworkMask.Value, QuoteType.Always, false, SecretType.None, frameworkMask.MaskedValue );
                }
            }

			// The remaining options are bare switches with no value, added only when their boolean
			// is true.
			if ( ExcludeVersion )
			{
				commandLine.Add( "-ExcludeVersion" );
			}

			if ( Prerelease )
			{
				commandLine.Add( "-Prerelease" );
			}

			if ( RequireConsent )
			{
				commandLine.Add( "-RequireConsent" );
			}

			return commandLine;
		}

		/// <summary>
		/// A missing required field throws ValidationException rather than returning false. The
		/// return value comes from the base class only once every check here has passed.
		/// </summary>
		public override bool Validate( IExpansionContext context )
		{
			// The raw text is checked, so an expression that later expands to nothing still passes
			// this test.
			if ( string.IsNullOrWhiteSpace( PackageID ) )
			{
				throw new ValidationException( "Package ID / Config File is required" );
			}
			if ( string.IsNullOrWhiteSpace( OutputDirectory ) )
			{
				throw new ValidationException( "Output Directory is required" );
            }
			// The output directory path is always checked, while the solution directory is checked
			// only when one is given.
			ExpressionUtils.ValidateExpressionPathField( OutputDirectory, "Output Directory", false, true );

			if ( !string.IsNullOrWhiteSpace( SolutionDirectory ) )
			{
				ExpressionUtils.ValidateExpressionPathField( SolutionDirectory, "Solution Directory", false, true );
			}
			return base.Validate( context );
		}
		#endregion
	}
}

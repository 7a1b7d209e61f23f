/*
 * Configures and builds the argument list that creates content from a dotnet template. The list
 * begins with new and the template short name, followed by optional switches for name, output
 * directory, framework, language, target project, flags and verbosity, and ends with any
 * additional arguments. The action derives straight from DotNetActionBase rather than the build
 * base, so no configuration, runtime or logger switches are added. Output and project paths are
 * expanded and then anchored to the workspace before they are passed. Validate checks the raw path
 * expressions and then defers to the base validation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
	[SuppressMessage("ReSharper", "RedundantNameQualifier")]
	[DataContract]
	[PlugIn("File Operations", "DotNet New",
		DefaultInstanceName = "DotNet New [${Template}]",
		HelpUrlKey = "DotNetNewActionHelp",
		HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Settings", 1)]
	[PlugInGroupOrder("Flags", 2)]
	[PlugInGroupOrder("Additional Arguments", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public sealed class DotNetNewAction : DotNetActionBase
	{
		#region Existing Parameters
		
		                                              /// <summary>
		                                              /// Overridden with no plug-in attributes. The target
		                                              /// project for item templates comes from ProjectPath
		                                              /// instead, and ProjectPathIsVisible returns false
		                                              /// for this action.
		                                              /// </summary>
		                                              public override string Project { get; set; }
		
		#endregion

		                                             #region New Parameters

		                   /// <summary>
		                   /// Marked required in the UI, but GetCommandLine still handles a blank
		                   /// expansion: it leaves out the positional template argument and
		                   /// continues.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Template",
			Order        = 1,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = true,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The template short name to create (e.g., console, classlib, webapi, blazor, mstest, nunit, gitignore, editorconfig, globaljson, nugetconfig, sln, etc.).",
			PlaceHolderText = "console")]
		[DataMember(Order = 1)]
		public string Template { get; set; }
		

		                   /// <summary>
		                   /// Sent as --name after trimming; unlike the two path settings, it is
		                   /// not anchored to the workspace.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Output Name",
			Order        = 4,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The name for the output being created. If no name is specified, the name of the output directory is used. [--name]")]
		[DataMember(Order = 4)]
		public string OutputName { get; set; }

		                   [PlugInProperty("Settings",     "Output Directory",
			Order         = 5,
			IsRequired    = false,
			Type          = PlugInPropertyType.Text,
			Expandable    = true,
			Group         = "Settings",
			Description   = "Location to place the generated output. The default is the current directory. [--output]")]
		[DataMember(Order = 5)]
		public string OutputDirectory { get; set; }
		
		                   [PlugInProperty("Settings",    "Framework",
			Order        = 6,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The target framework for the template. [--framework]",
			PlaceHolderText = "net8.0")]
		[DataMember(Order = 6)]
		public string Framework { get; set; }
		
		                   [PlugInProperty("Settings",       "Language",
			Order          = 7,
			Type           = PlugInPropertyType.Selection,
			UseSmallInputBox = true,
			Default        = nameof(DotNetNewLanguage.Default),
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Group          = "Settings",
			Description    = "The language of the template to create. The languages accepted vary by the template. [--language]")]
		[DataMember(Order = 7)]
		public DotNetNewLanguage Language { get; set; }

		                   /// <summary>
		                   /// Applies only when Language is Custom: the visibility rule and both
		                   /// dependency fields key on that value, and GetCommandLine reads this
		                   /// property in that case alone.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Custom Language",
			Type         = PlugInPropertyType.Text,
			Order        = 8,
			Expandable   = true,
			Group        = "Settings",
			DependencyFieldName = nameof(Language),
			DependencyValue = nameof(DotNetNewLanguage.Custom),
			IsRequired   = true,
			Description  = "Custom language identifier for the template. [--language]")]
		[VisibilityRule(
			nameof(Language),
			PlugInRuleOperator.EqualTo,
			nameof(DotNetNewLanguage.Custom))]
		[DataMember(Order = 8)]
		public string CustomLanguage { get; set; }
		
		                   /// <summary>
		                   /// GetCommandLine trims this value and passes it through
		                   /// AnchorPathToWorkspace before sending it as --project. The placeholder
		                   /// shows the $Workspace$ form.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Project Path",
			Order        = 9,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			UseFileSpecs = true,
			FileSpecs    = ".*proj",
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The project that the template is added to. Used for item templates to specify which project the item should be added to. [--project]",
			PlaceHolderText = @"$Workspace$\project.csproj")]
		[DataMember(Order = 9)]
		public string ProjectPath { get; set; }
		
		                   [PlugInProperty("Flags",       "Force",
			Order        = 11,
			Description  = "Forces content to be generated even if it would change existing files. This is required when the template chosen would override existing files in the output directory. [--force]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 11)]
		public bool Force { get; set; }
		
		                   [PlugInProperty("Flags",       "Dry run",
			Order        = 12,
			Description  = "Displays a summary of what would happen if the given command were run if it would result in a template creation. [--dry-run]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 12)]
		public bool DryRun { get; set; }
		
		                   [PlugInProperty("Flags",       "No update check",
			Order        = 13,
			Description  = "Disables checking for template package updates when instantiating a template. [--no-update-check]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 13)]
		public bool NoUpdateCheck { get; set; }

		#endregion
		#region Overrides of DotNetActionBase

		public override bool ProjectPathIsVisible() => false;

		/// <summary>
		/// Expands and appends each setting in a fixed order. Blank text settings add nothing, so a
		/// template with no other values yields just new plus the template name and --verbosity.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			var args = new ProcessArguments();
			args.Add("new");
			var template = context.ExpandSafeString(Template, "Template");
			if (!string.IsNullOrWhiteSpace(template))
			{
				args.Add(template.Trim(), QuoteType.Auto);
			}

			var outputName = context.ExpandSafeString(OutputName, "Name");

			if (!string.IsNullOrWhiteSpace(outputName))
			{
				args.AddWithValue("--name", outputName.Trim(), QuoteType.Auto);
			}

			var outputDirectory = context.ExpandSafeString(OutputDirectory, "Output Directory");
			if (!string.IsNullOrWhiteSpace(outputDirectory))
			{
				// Anchoring happens after trimming, so spaces around an expanded variable never
				// reach the path.
				var outputPath = context.AnchorPathToWorkspace(outputDirectory.Trim());
				args.AddWithValue("--output", outputPath, QuoteType.Auto);
			}

			var framework = context.ExpandSafeString(Framework, "Framework");
			if (!string.IsNullOrWhiteSpace(framework))
			{
				args.AddWithValue("--framework", framework.Trim(), QuoteType.Auto);
			}

			// Default skips the switch entirely. Each fixed language maps to a literal; for
			// example, FSharp becomes --language F#. Custom uses the expanded, trimmed
			// CustomLanguage, and any other enum value maps to null.
			if (Language != DotNetNewLanguage.Default)
			{
				var language = Language switch
				{
					DotNetNewLanguage.CSharp => "C#",
					DotNetNewLanguage.FSharp => "F#",
					DotNetNewLanguage.VB => "VB",
					DotNetNewLanguage.Custom => context.ExpandSafeString(CustomLanguage, "Custom Language")?.Trim(),
					_ => null
				};
				// Catches both the null arm and a Custom language that expands to blank, so an
				// empty --language is never sent.
				if (!string.IsNullOrWhiteSpace(language))
				{
					args.AddWithValue("--language", language, QuoteType.Auto);
				}
			}

			var projectPath = context.ExpandSafeString(ProjectPath, "Project Path");
			if (!string.IsNullOrWhiteSpace(projectPath))
			{
				var fullProjectPath = context.AnchorPathToWorkspace(projectPath.Trim());
				args.AddWithValue("--project", fullProjectPath, QuoteType.Auto);
			}

			// The three flags are sent in the order Force, DryRun, NoUpdateCheck whenever they are
			// set, with no version check.
			if (Force)
			{
				args.Add("--force");
			}

			if (DryRun)
			{
				args.Add("--dry-run");
			}

			if (NoUpdateCheck)
			{
				args.Add("--no-update-check");
			}

			// When LogDotNetOutput is off, verbosity is forced to quiet. Otherwise the
			// MSBuildVerbosity name is lower-cased; for example, Detailed becomes --verbosity
			// detailed.
			var verbosityLevelString = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet";
			args.AddWithValue("--verbosity", verbosityLevelString);

			// Added last, so user-supplied extra arguments follow every generated switch.
			AddAdditionalArguments(context, args);

			return args;
		}

		#endregion

		#region Overrides of PlugInBase
		
		/// <summary>
		/// Checks the raw, unexpanded OutputDirectory and ProjectPath expressions, each only when
		/// it is non-blank; OutputDirectory is checked as a directory. The value returned is
		/// whatever base.Validate gives.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			if (!string.IsNullOrWhiteSpace(OutputDirectory))
			{
				ExpressionUtils.ValidateExpressionPathField(
					OutputDirectory,
					"Output Directory",
					false,
					isDirectory: true);
			}
			if (!string.IsNullOrWhiteSpace(ProjectPath))
			{
				ExpressionUtils.ValidateExpressionPathField(
					ProjectPath,
					"Project Path",
					false);
			}
			return base.Validate(context);
		}

		#endregion

	}
}

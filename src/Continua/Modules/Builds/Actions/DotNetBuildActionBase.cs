/*
 * Holds the configuration, framework, runtime, no-restore and no-logo settings shared by
 * build-style dotnet actions, and turns them into command-line switches. A derived action calls
 * AddCommonArguments while it builds its own argument list. That method appends these switches in
 * a fixed order and then passes the same list to the base class's AddCommonArguments. All five
 * settings are virtual, so a derived action such as the pack action can redeclare them with
 * different attributes or visibility.
 */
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
	public class DotNetBuildActionBase : DotNetArtifactActionBase
	{
		                   /// <summary>
		                   /// A value that is blank after expansion sends no --configuration at
		                   /// all, so the choice is left to the tool; the placeholder only suggests
		                   /// Release in the UI.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Configuration",
			Order        = 10,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "Configuration to use for building the project. Default for most projects is 'Debug'. [--configuration]",
			PlaceHolderText = "Release")]
		[DataMember(Order = 10)]
		public virtual string Configuration { get; set; }

		                   [PlugInProperty("Settings",    "Framework",
			Order        = 11,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The target framework to build for. The framework must be specified in the project file. [--framework]")]
		[DataMember(Order = 11)]
		public virtual string Framework { get; set; }

		                   [PlugInProperty("Settings",    "Runtime",
			Order        = 12,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "Target runtime to build for. For a list of Runtime Identifiers (RIDs), see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. [--runtime]")]
		[DataMember(Order = 12)]
		public virtual string Runtime { get; set; }

		                   /// <summary>
		                   /// Shown from the version 2 namespace on, which matches the argument
		                   /// builder below.
		                   /// </summary>
		                   [PlugInProperty("Flags",       "No restore",
			Order        = 30,
			Description  = "Set this flag to skip running an implicit restore during build. [--no-restore]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[VisibilityRule(
			"PropertyNamespace",
			PlugInRuleOperator.DoesNotStartWith,
			"NetCore.App.1.")]
		[DataMember(Order = 30)]
		public virtual bool NoRestore { get; set; }

		                   /// <summary>
		                   /// The UI rule is an anchored regex: a namespace such as NetCore.App.2.1
		                   /// matches and shows the field, while NetCore.App.3.0 does not.
		                   /// </summary>
		                   [PlugInProperty("Options",     "No logo",
			Order        = 60,
			Description  = "Suppress the startup banner and copyright message. [--nologo]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Options")]
		[VisibilityRule(
			"PropertyNamespace",
			PlugInRuleOperator.MatchesRegEx,
			@"^NetCore\.App\.[12]\.")]
		[DataMember(Order = 60)]
		public virtual bool NoLogo { get; set; }

		/// <summary>
		/// Appends the shared switches to args, which the caller owns and has usually already
		/// started with a command verb, as the pack action does. Passing includeRuntime as false
		/// leaves Runtime unread, so no --runtime is sent. Each text setting is expanded through
		/// the context and skipped when blank, and it is trimmed only after the blank check, so '
		/// Release ' becomes --configuration Release.
		/// </summary>
		protected void AddCommonArguments(
			IBuildSteppingContext context,
			ProcessArguments args,
			bool includeRuntime = true)
		{
			var configuration = context.ExpandSafeString(Configuration, "Configuration");
			if (!string.IsNullOrWhiteSpace(configuration))
			{
				args.AddWithValue("--configuration", configuration.Trim(), QuoteType.Auto);
			}

			var framework = context.ExpandSafeString(Framework, "Framework");
			if (!string.IsNullOrWhiteSpace(framework))
			{
				args.AddWithValue("--framework", framework.Trim(), QuoteType.Auto);
			}

			if (includeRuntime)
			{
				var runtime = context.ExpandSafeString(Runtime, "Runtime");
				if (!string.IsNullOrWhiteSpace(runtime))
				{
					args.AddWithValue("--runtime", runtime.Trim(), QuoteType.Auto);
				}
			}

			// The property and DotNetMajorVersionIsLeast(2) must both be true; if NoRestore is set
			// but the version check fails, the flag is dropped without any message.
			if (NoRestore && DotNetMajorVersionIsLeast(2))
			{
				args.Add("--no-restore");
			}

			// Gated on DotNetMajorVersionIsLeast(3), so targets that fail that check never get
			// --nologo, even when NoLogo is set.
			if (NoLogo && DotNetMajorVersionIsLeast(3))
			{
				args.Add("--nologo");
			}

			// Runs last, so any switches the base class adds come after the ones above in the
			// argument list.
			base.AddCommonArguments(context, args);
		}
	}
}

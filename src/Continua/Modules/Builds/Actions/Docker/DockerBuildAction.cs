/*
 * Builds the argument list for a Docker image build from settings that are serialized as data
 * members and edited as plug-in properties. GetCommandLine expands each setting through the build
 * context. It adds the base class's common arguments, then "build", then each option in a fixed
 * order, and ends with the context path. GetDockerFile returns the expanded Dockerfile value
 * without file matching, and Validate checks that value as a path expression before handing off to
 * the base validation. Nothing is cached between calls, so each call rebuilds the list from the
 * current property values.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using System.Runtime.Serialization;
using Continua.Modules.Builds.Actions.Deployment.Docker;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Collections;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Docker
{
    /// <summary>
    /// The default instance name embeds ${DockerImageName}, and each PlugInGroupOrder attribute
    /// ranks a property group by its number, from 1 to 6.
    /// </summary>
    [DataContract]
    [PlugIn(
        "Containers",
        "Docker Build",
        IsPremium = true,
        DefaultInstanceName = "Docker Build [${DockerImageName}]",
        HelpUrlKey = nameof(ActionResources.DockerBuildImageActionHelp),
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Docker Build", 1)]
    [PlugInGroupOrder("Host", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Variables", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    public class DockerBuildAction : DockerActionBase
    {
        // Settings

        [DataMember(Order = 1)]
        [PlugInProperty(
			"Settings",
			"Working Directory",
			Order = 1,
			IsRequired = false,
			Expandable = true,
			Type = PlugInPropertyType.Text,
			Description = "The directory from where Docker commands should be run. Defaults to the location of the Dockerfile or the workspace folder if left empty.",
			PlaceHolderText = "$Workspace$")]
        public override string WorkingDirectory { get; set; }

        /// <summary>
        /// Expanded at run time and appended as the last argument of the build command, after every
        /// option. A blank value is replaced with "." there.
        /// </summary>
        [DataMember(Order = 101)]
        [PlugInProperty(
            "Settings",
            "Docker Context",
            Order = 101,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The path or URL to the set of Docker files to build. Leave blank to use the working directory.")]
        public string DockerContext { get; set; }

        /// <summary>
        /// The custom regex accepts word characters, hyphen, dot, colon, at sign and slash, with
        /// optional whitespace on either side. It also accepts an empty value. For example
        /// "team/web-app:1.0" matches, but "web app" fails because of the inner space.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty(
            "Settings",
            "Image Name",
            Order = 102,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Validation = PluginValidationType.None,
            CustomValidationMessage = " can only contain alphanumeric characters (no spaces) and the following special characters: _-.:/@",
            CustomValidationRegex = @"^\s*[\w\d\-\.:@/]*\s*$",
            Description = "Name and optional tag for the image This is in the format <i>username/image-name:tag</i> where username and tag is optional. [--tag]",
            PlaceHolderText = "your-username/webapp:$Build.Id$")]
        public string DockerImageName { get; set; }


        /// <summary>
        /// Read as a file pattern relative to the working directory when the command line is built.
        /// GetDockerFile and Validate use the expanded text as entered.
        /// </summary>
        [DataMember(Order = 103)]
        [PlugInProperty(
            "Settings",
            "Dockerfile Path",
            Order = 103,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The location of the Dockerfile containing the instructions for building the docker image. The file must reside in the Docker Context. Leave blank to default to a file named DockerFile in the root of the build context. [--file]",
            PlaceHolderText = "$Workspace$\\Dockerfile")]
        public string DockerFile { get; set; }

        /// <summary>
        /// Passed as --target only when the expanded value is not blank.
        /// </summary>
        [DataMember(Order = 104)]
        [PlugInProperty(
            "Settings",
            "Target Build Stage",
            Order = 104,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The name of an intermediate build stage to use as a final stage for the resulting image. [--target]")]
        public string Target { get; set; }

        /// <summary>
        /// One "name=value" pair per line, parsed into a dictionary at run time and emitted as
        /// repeated --build-arg entries.
        /// </summary>
        [DataMember(Order = 105)]
        [PlugInProperty(
            "Variables",
            "Settings",
            "Build Time Variables",
            Order = 105,
            PlaceHolderText = "variable_name=variable_value",
            Expandable = true,
            MaxLength = 10240,
            Type = PlugInPropertyType.Memo,
			Size = 6,
            Description = "Variables that can be accessed like regular environment variables in the RUN instruction of the Dockerfile. Specify one name & value pair per line. [--build-arg]")]
        public string[] BuildTimeVariables { get; set; }


        [DataMember(Order = 106)]
        [PlugInProperty(
            "Variables",
            "Settings",
            "Host IP Mappings",
            Order = 106,
            PlaceHolderText = "hostname:ip_address",
            Expandable = true,
            MaxLength = 10240,
            Type = PlugInPropertyType.Memo,
			Size = 3,
            Description = "Host IP address mappings to add to the containers host file. [--add-host]")]
        public string[] HostIPMappings { get; set; }


        /// <summary>
        /// Parsed with the same name=value rules as the build-time variables, giving one --label
        /// entry per named pair.
        /// </summary>
        [DataMember(Order = 107)]
        [PlugInProperty(
            "Variables",
            "Settings",
            "Labels",
            Order = 107,
            PlaceHolderText = "label_name=label_value",
            Expandable = true,
            MaxLength = 10240,
            Type = PlugInPropertyType.Memo,
			Size = 6,
            Description = "Metadata to add to your docker image. Specify one name & value pair per line. [--label]")]
        public string[] Labels { get; set; }

        /// <summary>
        /// Expanded at run time and passed as --platform only when not blank. There is no default
        /// value.
        /// </summary>
        [DataMember(Order = 108)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Platform",
            Order = 108,
            Expandable = true,
            Description = "Set platform if server is multi-platform capable. [--platform]")]
        public string Platform{ get; set; }

        /// <summary>
        /// Starts at Default, which adds no --isolation flag. Any other value is sent as its
        /// lower-cased enum name.
        /// </summary>
        [DataMember(Order = 109)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Isolation Mode",
            Order = 109,
            Expandable = true,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = nameof(DockerIsolationMode.Default),
            Description = "The container's isolation technology: Either Process namespace isolation, or Hyper-V hypervisor partition-based isolation. [--isolation]")]
        public DockerIsolationMode IsolationMode { get; set; }

        /// <summary>
        /// This and the next boolean options each map to one bare flag, added only when true. They
        /// are independent, so --force-rm and --rm can both appear.
        /// </summary>
        [DataMember(Order = 110)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Force removal of intermediate containers. [--force-rm]",
            Order = 110,
            Type = PlugInPropertyType.Boolean)]
        public bool ForceRemove { get; set; }

        [DataMember(Order = 111)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Remove intermediate containers after successful build. [--rm]",
            Order = 111,
            Type = PlugInPropertyType.Boolean)]
        public bool Remove { get; set; }

        /// <summary>
        /// When set, this option takes precedence in GetCommandLine over ForceContentTrust.
        /// </summary>
        [DataMember(Order = 112)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Skip image verification. [--disable-content-trust]",
			Order = 112,
            Type = PlugInPropertyType.Boolean)]
        public bool DisableContentTrust { get; set; }

        /// <summary>
        /// Shown only while DisableContentTrust is false. A stored true value is ignored at run
        /// time whenever DisableContentTrust is also true, because of the else-if.
        /// </summary>
        [DataMember(Order = 113)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Force image verification. [--disable-content-trust=false]",
			Order = 113,
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(DisableContentTrust), PlugInRuleOperator.EqualTo, "False")]
        public bool ForceContentTrust { get; set; }

        [DataMember(Order = 114)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Compress the build context using gzip. [--compress]",
            Order = 114,
            Type = PlugInPropertyType.Boolean)]
        public bool Compress { get; set; }
        
        [DataMember(Order = 115)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Ignore cache when building the image. [--no-cache]",
            Order = 115,
            Type = PlugInPropertyType.Boolean)]
        public bool NoCache { get; set; }

        [DataMember(Order = 116)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Always attempt to pull a newer version of the image. [--pull]",
			Order = 116,
            Type = PlugInPropertyType.Boolean)]
        public bool Pull { get; set; }

        /// <summary>
        /// Only turns on --iidfile. The file name itself comes from ImageIdFile.
        /// </summary>
        [DataMember(Order = 117)]
        [PlugInProperty(
            "Settings",
            "Settings",
            "Write the image ID to the image file. [--iidfile]",
			Order = 117,
            Type = PlugInPropertyType.Boolean)]
        public bool WriteImageIdToFile { get; set; }
        
        /// <summary>
        /// Expanded and added as a single entry without splitting, so its spacing and quoting are
        /// kept as typed.
        /// </summary>
        [DataMember(Order = 118)]
        [PlugInProperty(
            "Variables",
            "Settings",
            "Extra Command Line Arguments",
            Order = 118,
            Expandable = true,
            IsRequired = false,
            MaxLength = 10240)]
        public string ExtraArgs { get; set; }

        /// <summary>
        /// Required and visible only while WriteImageIdToFile is true. A value left here while the
        /// toggle is off is not used.
        /// </summary>
        [DataMember(Order = 119)]
        [PlugInProperty(
            "Settings",
            "Image ID File",
            Order = 119,
            Expandable = true,
            IsRequired = true,
            DependencyFieldName = nameof(WriteImageIdToFile),
            DependencyValue = "True",
            Type = PlugInPropertyType.Text,
            Description = "The file to write the image ID to. [--iidfile]")]
        [VisibilityRule(nameof(WriteImageIdToFile), PlugInRuleOperator.EqualTo, "True")]
        public string ImageIdFile { get; set; }

		/// <summary>
		/// Argument order: common arguments, "build", options, then the context path last, since
		/// the build command takes the context as its final positional argument.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
			// A fresh list on each call, so repeated calls do not pile up arguments.
			var processArguments = new ProcessArguments();

            //----- Add the common args -----//

            AppendCommonArgs(processArguments, context);

            //----- Append the main command -----//
            processArguments.Add("build");

			//----- Add Build Command Line Parameters -----//

			var dockerFileArg = context.ExpandSafeString(DockerFile, "DockerFile");
			// The Dockerfile value is resolved against the working directory as a file pattern,
			// and only the first match is used. With no match the value becomes empty and --file
			// is left out, so the default file name in the context is used.
			if (!string.IsNullOrWhiteSpace(dockerFileArg))
			{
				// File resolution runs only for a non-blank expanded value, so an empty setting
				// skips the lookup entirely.
				var matches = new FileMatcher();
				var workingDirectory = GetWorkingDirectory(context);
				// Materialized once so the count check and the first item come from the same set
				// of matches.
				var fileMatches = matches.GetMatches(new[] {dockerFileArg}, null, workingDirectory).ToList();
				// Whichever match the matcher lists first becomes the --file value. If a pattern
				// matches several files, the rest are dropped.
				dockerFileArg = fileMatches.Count == 0 ? string.Empty : fileMatches[0];
			}
			// Checked again because the match step above can turn a non-blank pattern into an
			// empty string.
			if (!string.IsNullOrWhiteSpace(dockerFileArg))
				processArguments.AddWithValue("--file", dockerFileArg, QuoteType.ArgumentOnly);

			// With a blank name after expansion, no --tag is added.
			var dockerImageName = context.ExpandSafeString(DockerImageName, "Docker Image Name");
			if (!string.IsNullOrWhiteSpace(dockerImageName))
				processArguments.AddWithValue("--tag", dockerImageName, QuoteType.ArgumentOnly);

			// Checked after expansion, so a variable that expands to blank also leaves --target
			// out.
			var target = context.ExpandSafeString(Target, "Target");
			if (!string.IsNullOrWhiteSpace(target))
				processArguments.AddWithValue("--target", target, QuoteType.ArgumentOnly);

			// Joins each name and value for both build-time variables and labels.
			const string delimiter = "=";
			// Each "name=value" line turns into two arguments, e.g. "VERSION = 1.2" gives
			// --build-arg VERSION=1.2 with both sides trimmed. Lines with a blank name are
			// skipped.
			var buildTimeVariables = PropertyListParser.PropertyArrayToDictionary(context.ExpandSafeStrings(BuildTimeVariables, "Build Time Variables"));
			// Iterates the parsed pairs, not the raw lines.
			foreach (var buildTimeVariable in buildTimeVariables)
			{
				// If an empty entry exists in the array, skip it
				if (string.IsNullOrWhiteSpace(buildTimeVariable.Key))
					continue;
				// The flag goes in as its own entry, followed by the joined pair as a separate
				// entry.
				processArguments.Add("--build-arg");
				// Both sides are trimmed before joining, so " VERSION = 1.2 " still yields
				// VERSION=1.2.
				processArguments.AddWithValue(buildTimeVariable.Key.Trim(), buildTimeVariable.Value.Trim(), delimiter, QuoteType.ArgumentOnly);
			}

			// Host mappings are passed through unchanged, one --add-host per non-blank line, and
			// quoted only when they contain spaces.
			var hostMappings = context.ExpandSafeStrings(HostIPMappings, "Host IP Mappings");
			// The loop below runs only when expansion produced at least one line.
			if (hostMappings.Length != 0)
			{
				// Each line is checked on its own, so blank lines in the middle are skipped
				// without affecting the others.
				foreach (var hostIpMapping in hostMappings)
				{
					// If an empty entry exists in the array, skip it
					if (string.IsNullOrWhiteSpace(hostIpMapping))
						continue;
					processArguments.AddWithValue("--add-host", hostIpMapping, QuoteType.AutoDouble);
				}
			}

			// Labels are parsed the same way as build variables, giving --label name=value.
			var labels = PropertyListParser.PropertyArrayToDictionary(context.ExpandSafeStrings(Labels, "Labels"));
			// Labels follow the same skip-and-trim rules as the build-time variables above.
			foreach (var label in labels)
			{
				// If an empty entry exists in the array, skip it
				if (string.IsNullOrWhiteSpace(label.Key))
					continue;
				// For example, the line " team = build " gives --label followed by team=build.
				processArguments.Add("--label");
				processArguments.AddWithValue(label.Key.Trim(), label.Value.Trim(), delimiter, QuoteType.ArgumentOnly);
			}
			
			// Settings

			var platform = context.ExpandSafeString(Platform, "Platform");
			// Checked after expansion, so a platform variable that expands to blank adds no flag.
			if (!string.IsNullOrWhiteSpace(platform))
				processArguments.AddWithValue("--platform", platform, QuoteType.ArgumentOnly);

			// Default adds no flag so the engine picks; other modes pass the lower-cased enum
			// name, e.g. --isolation hyperv.
			if (IsolationMode != DockerIsolationMode.Default)
				processArguments.AddWithValue("--isolation", EnumUtils.TypeSafeGetName(IsolationMode).ToLower());

			// Appended after platform and isolation, so boolean flags always follow the valued
			// options in the list.
			if (ForceRemove)
				processArguments.Add("--force-rm");
			
			// Independent of ForceRemove: either one, both or neither can be present.
			if (Remove)
				processArguments.Add("--rm");
			
			// The two trust options exclude each other. Disabling wins, and forcing gives
			// --disable-content-trust=false only when disabling is off; with both off no flag is
			// added.
			if(DisableContentTrust)
				processArguments.Add("--disable-content-trust");
			else if(ForceContentTrust)
				processArguments.Add("--disable-content-trust=false");
			
			// --compress applies to the build context that is appended last.
			if(Compress)
				processArguments.Add("--compress");
			
			// Set and unset independently of --pull below.
			if(NoCache)
				processArguments.Add("--no-cache");

			// The last of the bare boolean flags. The image ID file option and the extra arguments
			// follow it.
			if (Pull)
				processArguments.Add("--pull");

			// --iidfile takes the file named in Image ID File.
			if (WriteImageIdToFile)
				processArguments.AddWithValue("--iidfile", context.ExpandSafeString(ImageIdFile, "Image ID File"), QuoteType.ArgumentOnly);
			
			// Expanded here, but its content is not checked. A blank result adds nothing.
			var extraArgs = context.ExpandSafeString(ExtraArgs, "Extra Command Line Arguments");
			// Extra arguments are added as one entry after the built options and before the
			// context path, so they can still override earlier flags.
			if (!string.IsNullOrWhiteSpace(extraArgs))
				processArguments.Add(extraArgs);
			
			//----- Docker context -----//
			
			var dockerContext = context.ExpandSafeString(DockerContext, "Docker Context");
			// A blank context falls back to "." so the build runs relative to the working
			// directory.
			if (string.IsNullOrWhiteSpace(dockerContext))
				dockerContext = ".";
			// Added last, so it is the final positional argument after the extra arguments.
			processArguments.Add(dockerContext);

			// The caller receives the whole list, with the common arguments first and the context
			// path last.
			return processArguments;
        }

		/// <summary>
		/// Returns the expanded Dockerfile value as entered, not the path resolved through the file
		/// match in GetCommandLine.
		/// </summary>
		protected override string GetDockerFile(IBuildSteppingContext context)
		{
			// No file matching happens here, so a wildcard pattern comes back as the pattern text
			// after expansion.
			return context.ExpandSafeString(DockerFile, "DockerFile");
		}
		
		/// <summary>
		/// The Dockerfile field is checked only when it is non-blank. An empty value falls through
		/// to the base checks alone.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			//----- Check DockerFile -----//
			if (!string.IsNullOrWhiteSpace(DockerFile))
				ExpressionUtils.ValidateExpressionPathField(DockerFile, "Dockerfile Path", false);

			// Base validation runs only after the Dockerfile check has returned.
			return base.Validate(context);
		}
	}
}

/*
 * Runs NuGet.exe to push a package to a feed, building the command line from expanded settings and
 * judging the result from the tool's error output. The API key is kept in three places: _apikey
 * holds the plain text, the APIKey property only ever reads back a fixed mask, and PrivateAPIKey
 * holds the encrypted form that is serialized. SetProtectedProperties fills _apikey from the
 * encrypted value and UpdatePrivateProperties writes it back encrypted. GetCommandLine decrypts
 * PrivateAPIKey directly, so a key reaches the command line only after it has been encrypted into
 * that field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.IO;
using Continua.Monitoring;
using Continua.Common;
using System.IO;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Properties;
using Continua.Shared.Services.Tools;


namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("NuGet", "NuGet Push", DefaultInstanceName = "NuGet Push [${Package}]", HelpUrlKey = "NuGetPushActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [PlugInGroupOrder("Environment", 1)]
    [DataContract]
    public class NuGetPushAction : BuildExecuteAction
    {
        
        /// <summary>
        /// Starts true and is only ever set to false, by HandleProcessOutput. OnInterpretResult
        /// returns it as the step result.
        /// </summary>
        bool success = true;


        /// <summary>
        /// Plain-text key as entered. It is not serialized itself, because it carries no DataMember
        /// attribute.
        /// </summary>
        string _apikey = null;

        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Package", Type = PlugInPropertyType.String, Expandable = true, IsRequired = true, Description = "Specify the path to the package.", PlaceHolderText = @"$Workspace$\nuget_output")]
        public string Package { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "API Key", Type = PlugInPropertyType.Password, Expandable = true, Description = "The API key for the server.", PlaceHolderText = "29ab48e3-c3dd-90cd-a944-93c1ad63e892")]
        public string APIKey
        {
            get
            {
                // Reads return the mask whenever a key is set, so the real key is never shown back
                // through this property. Null stays null, so an unset key can still be told apart.
                return _apikey == null ? null : "**********";
            }
            set
            {
                _apikey = value;
            }
        }

        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Source Server", Validation = PluginValidationType.None, Type = PlugInPropertyType.String, Expandable = true, Description = "If you use your own Source server, specify the URL here.", PlaceHolderText = "http://www.myserver.com/nuget")]
        public string SourceServer { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Timeout", Validation = PluginValidationType.UnsignedInt, Type = PlugInPropertyType.TextBox, Description = "Specifies the timeout for pushing to a server in seconds. Defaults to 300 seconds (5 minutes).", Default = "300", PlaceHolderText = "300")]
        public string Timeout { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Configuration File", Validation = PluginValidationType.None, Type = PlugInPropertyType.String, Expandable = true, Description = "Specifies the user specific configuration file. If omitted, %appdata%\\NuGet\\nuget.config is used as the user specific configuration file.", PlaceHolderText = @"C:\Program Files\MyApp\nuget.config")]
        public string ConfigFile { get; set; }


        
        [PlugInProperty("Environment", "Environment Variables", Description = "Specify name=value per line", PlaceHolderText = @"variable_name=variable_value", Expandable = true, FullWidth = true, Size = 12, MaxLength = 10240, Type = PlugInPropertyType.TextArea, Group = "Environment")]
        [DataMember(Order = 6)]
        public string[] EnvironmentVariables { get; set; }

        /// <summary>
        /// Encrypted copy of the key that is actually persisted. UpdatePrivateProperties keeps it
        /// in step with _apikey.
        /// </summary>
        [DataMember(Order = 7)]
        [PrivateField]
        public string PrivateAPIKey { get; set; }



        protected override string[] GetEnvironmentVars()
        {
            return EnvironmentVariables;
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments args = new ProcessArguments();
            string package = context.AnchorPathToWorkspace(context.ExpandQueries(Package, false));
            // The key is decrypted from the stored field rather than read from _apikey, then
            // expanded like the other settings.
            string apikey = context.ExpandQueries(PrivateAPIKey.Decrypt(), true);
            string sourceserver = context.ExpandQueries(SourceServer, false);
            string configfile = context.ExpandQueries(ConfigFile, false);
            string timeout = context.ExpandQueries(Timeout, false);
            

            // Arguments are added in this order: push, the package path and the key, then -src and
            // -Timeout when set, -NonInteractive always, and -ConfigFile when set. An empty
            // optional value leaves its switch out entirely.
            args.Add("push");
            args.Add(package);
            args.Add(apikey, true);

            if (!string.IsNullOrEmpty(sourceserver))
                args.AddWithValue("-src", sourceserver, QuoteType.Double);
            if (!string.IsNullOrEmpty(timeout))
                args.AddWithValue("-Timeout", timeout);
            

            args.Add("-NonInteractive");

            
            if (!string.IsNullOrEmpty(configfile))
                args.AddWithValue("-ConfigFile", configfile, QuoteType.Double);


            return args;
        }

        protected override string HandleProcessOutput(IBuildSteppingContext context, string processOutput, bool isErrorStream = false)
        {
            string message = base.HandleProcessOutput(context, processOutput, isErrorStream);

            // Any non-empty text on the error stream marks the push as failed, even if the tool
            // then exits with code zero.
            if (isErrorStream && !string.IsNullOrEmpty(processOutput))
            {
                success = false;
            }

            return message;
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context, int exitCode)
        {
            // The exit code is ignored; the outcome depends only on whether error output was seen.
            return success;
        }

        public override IEnumerable<PropertyCollector> GetDefaultCollectors()
        {
            List<PropertyCollector> collectors = new List<PropertyCollector>();

            PathFinderPlugIn finder = new PathFinderPlugIn();

            finder.Executable = "NuGet.exe";
            finder.SearchPaths = new string[]{
                @"%PATH%"};

            finder.PropertyName = "Path";

            // The collector name NuGet.Default matches PropertyCollectorPattern. It looks for
            // NuGet.exe on the PATH and stores the found location in the Path property.
            collectors.Add(new PropertyCollector(new Guid("{DE89360D-131D-412D-9ACE-1CE8580CFB56}"), "NuGet.Default", "Default property collector for NuGet.", finder));

            return collectors;
        }



        public override string PropertyCollectorPattern
        {
            get { return "^NuGet.*"; }
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var package = context.AnchorPathToWorkspace(context.ExpandQueries(Package, false));

            // The tool runs in the package's own folder. For example, a package at
            // C:\ws\out\pkg.nupkg gives C:\ws\out.
            return Path.GetDirectoryName(package);
        }

        public override void SetProtectedProperties()
        {
            _apikey = PrivateAPIKey == null ? null : PrivateAPIKey.Decrypt();
        }


        public override void UpdatePrivateProperties()
        {
            // The mask check stops a value read back from APIKey from being encrypted over the
            // real stored key.
            if (_apikey != null && _apikey != "**********")
            {
                PrivateAPIKey = _apikey.Encrypt();
            }
        }

        public override object GetDecryptedValue(string propertyName)
        {
            // Only APIKey has a decrypted form. Any other property name, or an unset key, gives
            // null.
            string value = propertyName == "APIKey" && PrivateAPIKey != null ? PrivateAPIKey.Decrypt() : null;

            return value;
        }

        public override void OnDeserialized()
        {
            // Re-encrypts whatever value APIKey put into _apikey during deserialization. A real
            // key from the data replaces PrivateAPIKey, while the mask leaves it alone.
            UpdatePrivateProperties();
        }
    }
}

/*
 * Runs the NuGet delete command for a single package version and keeps the API key out of plain
 * view. The command line is built in a fixed order: "delete", the package ID, the version, the
 * shared global arguments, then -ApiKey and -Source. The key is stored encrypted in PrivateAPIKey
 * and cached in decrypted form in _apikey. The public APIKey property shows only a mask, and the
 * protected-property overrides move values between the two fields. Entering the mask or the
 * not-copied marker leaves the stored key unchanged.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("Package Managers", "NuGet Delete", DefaultInstanceName = "NuGet Delete [${PackageID}]", HelpUrlKey = "NuGetDeleteActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class NuGetDeleteAction : NuGetActionBase
    {
        [DataMember]
        [PlugInProperty("Settings", "Package ID", IsRequired = true, Order = 1, Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "The ID of the NuGet package you want to delete.",
            PlaceHolderText = "MyPackage")]
        public string PackageID { get; set; }

        [DataMember]
        [PlugInProperty("Settings", "Version", IsRequired = true, Order = 2, Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "The version of the NuGet package you want to delete.",
            PlaceHolderText = "1.0")]
        public string Version { get; set; }

        /// <summary>
        /// Holds the plain key, filled from PrivateAPIKey by SetProtectedProperties or set directly
        /// through APIKey.
        /// </summary>
        private string _apikey;
        [DataMember]
        [PlugInProperty("Settings", "API Key", Order = 3, Type = PlugInPropertyType.Password, Expandable = true,
            Description = "The API key required to delete the package. It's recommended you put this value in a variable. If left blank, then any key specified in the config file will be used. [-ApiKey]",
            PlaceHolderText = "29ab48e3-c3dd-90cd-a944-93c1ad63e892")]
        public string APIKey
        {
            get
            {
                // Null and the not-copied marker are passed through unchanged, and any real key is
                // replaced by the restricted mask, so the getter never returns the key itself.
                if (_apikey == null || _apikey == Continua.Variables.Common.VariableConstants.NotCopiedValue)
                    return _apikey;
                return Continua.Variables.Common.VariableConstants.RestrictedValueMask;
            }
            set
            {
                _apikey = value;
            }
        }

        [DataMember]
        [PlugInProperty(PropertyDisplayGroups.Options, "Source Server", Order = 4,
            Type = PlugInPropertyType.Text, Group = "Settings",
            Expandable = true,
            Description = "If you use your own private NuGet feed, specify the server URL here. [-Source]",
            PlaceHolderText = "http://www.myserver.com/api/v3")]
        public string SourceServer { get; set; }

        [DataMember]
        [PrivateField]
        public string PrivateAPIKey { get; set; }

        protected override Shared.Utils.ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new Shared.Utils.ProcessArguments();
            args.Add("delete");

            var expandedPackageId = context.ExpandStringWithMask(PackageID, "Package ID");
            // Blank ID or version values are skipped rather than passed to NuGet as empty
            // positional arguments.
            if (!string.IsNullOrWhiteSpace(expandedPackageId.Value))
                args.Add(expandedPackageId.Value, maskedValue: expandedPackageId.MaskedValue);

            var expandedVersion = context.ExpandStringWithMask(Version, "Version");
            if (!string.IsNullOrWhiteSpace(expandedVersion.Value))
                args.Add(expandedVersion.Value, maskedValue: expandedVersion.MaskedValue);

            // Global options follow the positional arguments, so NuGet parses the ID and version
            // first.
            AddGlobalCommandLineArguments(context, args);

            string apiKey;
            // Records which stage is running, so the exception message reports whether decryption
            // or expansion failed. The original exception is not attached.
            string errorOccurredWhileAction = "decrypting";
            try
            {
                var decryptedApiKey = Shared.Extensions.StringExtensions.Decrypt(this.PrivateAPIKey);

                errorOccurredWhileAction = "expanding";
                apiKey = context.ExpandSafeString(decryptedApiKey);
            }
            catch (Exception)
            {
                throw new SteppingException($"An error occurred while {errorOccurredWhileAction} API Key");
            }

            if (!string.IsNullOrWhiteSpace(apiKey))
                args.AddWithValue("-ApiKey", apiKey, secret: true);

            var expandedSourceServer = context.ExpandStringWithMask(SourceServer, "Source Server");
            if (!string.IsNullOrWhiteSpace(expandedSourceServer.Value))
                args.AddWithValue("-Source", expandedSourceServer.Value, maskedValue: expandedSourceServer.MaskedValue);

            return args;
        }

        public override void SetProtectedProperties()
        {
            // Decrypts the stored key into the plain field. A null PrivateAPIKey leaves the plain
            // field null.
            _apikey = this.PrivateAPIKey?.TryDecrypt();
        }
        public override void UpdatePrivateProperties()
        {
            // Skips null, the mask and the not-copied marker. Saving a form that still shows the
            // mask therefore keeps the existing encrypted key.
            if (_apikey != null && _apikey != Continua.Variables.Common.VariableConstants.RestrictedValueMask && _apikey != Continua.Variables.Common.VariableConstants.NotCopiedValue)
                this.PrivateAPIKey = _apikey.Encrypt();
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Property names are matched case-insensitively, so "apikey" also returns the
            // encrypted value.
            if (propertyName.Equals(nameof(NuGetDeleteAction.APIKey), StringComparison.OrdinalIgnoreCase))
            {
                value = this.PrivateAPIKey;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(NuGetDeleteAction.APIKey), StringComparison.OrdinalIgnoreCase))
            {
                // Returns false for the not-copied marker so the stored key is left as it was; any
                // other value is encrypted and stored.
                if (value == Continua.Variables.Common.VariableConstants.NotCopiedValue)
                    return false;

                this.PrivateAPIKey = value.Encrypt();
                return true;
            }
            else
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override void OnDeserialized()
        {
            // Re-encrypts any plain key that was deserialized into _apikey, so PrivateAPIKey is
            // current before GetCommandLine runs.
            UpdatePrivateProperties();
        }

        public override bool Validate(IExpansionContext context)
        {
            // Only the unexpanded ID is checked here, so an ID that expands to blank is simply
            // left off the command line.
            if (string.IsNullOrWhiteSpace(PackageID))
                throw new Shared.Exceptions.ValidationException("Package ID is required");

            if (!string.IsNullOrWhiteSpace(SourceServer))
                Shared.Utils.ExpressionUtils.ValidateExpressionUrlField(SourceServer, "Source Server", UriKind.Absolute);

            return base.Validate(context);
        }
    }
}

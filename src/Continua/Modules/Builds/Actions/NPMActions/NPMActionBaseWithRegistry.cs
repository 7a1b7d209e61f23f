/*
 * Extends the npm action base with an optional custom registry. When it is enabled, the expanded
 * registry URL goes on the command line as a --registry argument, and per-registry credential
 * lines are appended to the config contents the base class builds. The password is held twice: a
 * plaintext backing field shown masked through RegistryPassword, and an encrypted
 * PrivateRegistryPassword that the config builder decrypts. SetProtectedProperties decrypts into
 * the field, and UpdatePrivateProperties, also run after deserialization, encrypts it again.
 * Neither the mask nor the marker string is ever written over the stored encrypted value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.NPMActions
{
    [DataContract]
    public class NPMActionBaseWithRegistry : NPMActionBase
    {
        /// <summary>
        /// Plaintext password as set or as decrypted by SetProtectedProperties. It may also hold
        /// the mask or the marker string, which UpdatePrivateProperties skips.
        /// </summary>
        string _registryPassword;

        [DataMember(Order = 51)]
        [PlugInProperty("Settings", "Use custom registry. [--registry]",
                        Type = PlugInPropertyType.Boolean, IsRequired = false, Expandable = true, Default = "False")]
        public bool UseCustomRegistry { get; set; }

        [DataMember(Order = 52)]
        [PlugInProperty("Options", "Registry URL", Group = "Registry", Type = PlugInPropertyType.Text,
                        IsRequired = false, Expandable = true, PlaceHolderText = "https://registry.npmjs.org/",
                        Description = "Note that the end slash may be important for some registries.",
                        Default = "")]
        [VisibilityRule("UseCustomRegistry", PlugInRuleOperator.EqualTo, "true")]
        public string Registry { get; set; }

        [DataMember(Order = 53)]
        [PlugInProperty("Options", "Username", Group = "Registry", Type = PlugInPropertyType.Text,
                        IsRequired = false, Expandable = true, IsUserNameField = true, PlaceHolderText = "jdoe", Default = "")]
        [VisibilityRule("UseCustomRegistry", PlugInRuleOperator.EqualTo, "true")]
        public string RegistryUsername { get; set; }

        [DataMember(Order = 54)]
        [PlugInProperty("Options", "Password", Group = "Registry", Description = "Password or API key.", Type = PlugInPropertyType.Password,
                        HasAssociatedUserNameField = true, IsRequired = false, Expandable = true, Default = "")]
        [VisibilityRule("UseCustomRegistry", PlugInRuleOperator.EqualTo, "true")]
        public string RegistryPassword
        {
            // Null and the marker string are returned unchanged, and any other value comes back as
            // the fixed mask, so the plaintext never leaves through this getter. A masked value
            // set back later is ignored by UpdatePrivateProperties.
            get {
                if (_registryPassword == null || _registryPassword == "_ʘʘ_(Not Copied)_ʘʘ_") {
                    return _registryPassword;
                }
                return "**********";
            }
            set { _registryPassword = value; }
        }
        

        /// <summary>
        /// Encrypted form of the password. Order 0 puts it ahead of the other data members, and it
        /// is the value decrypted when the config contents are built and the one returned by
        /// GetEncryptedPropertyValue.
        /// </summary>
        [DataMember(Order = 0)]
        [PrivateField]
        public string PrivateRegistryPassword { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty("Options", "Email Address", Group = "Registry", Type = PlugInPropertyType.Text,
                        IsRequired = false, Expandable = true, PlaceHolderText = "", Default = "")]
        [VisibilityRule("UseCustomRegistry", PlugInRuleOperator.EqualTo, "true")]
        public string RegistryEmail { get; set; }

        [DataMember(Order = 56)]
        [PlugInProperty("Options", "Always authenticate", Group = "Registry", Description = "Indicates that all requests to the given registry should include authorisation information.",
                        Type = PlugInPropertyType.Boolean, IsRequired = false, Expandable = true, Default = "False")]
        [VisibilityRule("UseCustomRegistry", PlugInRuleOperator.EqualTo, "true")]
        public bool RegistryAlwaysAuth { get; set; }

        protected override List<string> GetNpmProjectConfigFileContents(IBuildSteppingContext context)
        {
            // Registry lines are appended after whatever the base emits. With UseCustomRegistry
            // off, the base list is returned untouched.
            var contents = base.GetNpmProjectConfigFileContents(context);

            if (UseCustomRegistry)
            {
                var customRegistryUrl = context.ExpandSafeString(Registry, "Custom Registry");
                if (!Uri.TryCreate(customRegistryUrl, UriKind.Absolute, out var customRegistryUri))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error,
                                                       "Custom Registry Url '{0}' is not a valid uri.",
                                                       customRegistryUrl), false);
                    return null;
                }

                // The key drops the scheme: authority "host:8443" with path "/npm/" gives
                // "//host:8443/npm/", and every credential line below is prefixed with it.
                // PathAndQuery keeps a trailing slash, which the Registry hint says can matter.
                var registryKey = string.Format("//{0}{1}", customRegistryUri.Authority, customRegistryUri.PathAndQuery);

                var password = context.ExpandSafeString(PrivateRegistryPassword.Decrypt(), "Registry Password");
                // The expanded password is base64 encoded from its UTF-8 bytes, so "abc" becomes
                // "YWJj" in the _password line.
                var plainTextBytes = Encoding.UTF8.GetBytes(password);
                var encodedPassword = Convert.ToBase64String(plainTextBytes);

                var username = context.ExpandSafeString(RegistryUsername, "Registry Username");

                var email = context.ExpandSafeString(RegistryEmail, "Registry Email");

                // bool.ToString gives "True" or "False", and lowering it yields "true" or "false".
                var alwaysAuth = RegistryAlwaysAuth.ToString().ToLower();

                string[] fileContent = {
                    $"{registryKey}:_password={encodedPassword}",
                    $"{registryKey}:username={username}",
                    $"{registryKey}:email={email}",
                    $"{registryKey}:always-auth={alwaysAuth}",
                };

                contents.AddRange(fileContent);
            }

            return contents;
        }

        protected override void AddGlobalCommandLineArguments(IBuildSteppingContext context, ProcessArguments commandArgs)
        {
            if (UseCustomRegistry)
            {
                var customRegistryUrl = context.ExpandSafeString(Registry, "Custom Registry");
                // Unlike the config builder, a blank expanded URL here just leaves the argument
                // out and logs no error.
                if (!string.IsNullOrWhiteSpace(customRegistryUrl))
                {
                    commandArgs.AddWithValue("--registry=", customRegistryUrl, QuoteType.Single);
                }
            }

            // The registry argument is added before the base's global arguments.
            base.AddGlobalCommandLineArguments(context, commandArgs);
        }

        public override void SetProtectedProperties()
        {
            // The null-conditional leaves the field null when no encrypted value is stored.
            _registryPassword = PrivateRegistryPassword?.TryDecrypt();
        }

        public override void UpdatePrivateProperties()
        {
            // Only a real new value is encrypted. Null, the mask echoed back by the getter, and
            // the marker string leave the stored encrypted password as it was.
            if (_registryPassword != null && _registryPassword != "**********" && _registryPassword != "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                PrivateRegistryPassword = _registryPassword.Encrypt();
            }
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(RegistryPassword), StringComparison.OrdinalIgnoreCase))
            {
                // Hands out the stored ciphertext as it is. The property name is matched
                // case-insensitively.
                value = PrivateRegistryPassword;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(RegistryPassword), StringComparison.OrdinalIgnoreCase))
            {
                // The marker string is refused with false and nothing is stored. Any other value,
                // including an empty one, is encrypted and replaces the stored password.
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }

                PrivateRegistryPassword = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override void OnDeserialized()
        {
            // Encrypts whatever the backing field holds after deserialization, subject to the same
            // mask and marker checks.
            UpdatePrivateProperties();
        }

        public override bool Validate(IExpansionContext context)
        {
            // The URL is checked only when the registry is enabled and non-blank. The raw
            // expression is validated, not its expanded value.
            if (UseCustomRegistry && !string.IsNullOrWhiteSpace(Registry))
            {
                ExpressionUtils.ValidateExpressionUrlField(Registry, "Registry URL", UriKind.Absolute);
            }

            return base.Validate(context);
        }
    }
}

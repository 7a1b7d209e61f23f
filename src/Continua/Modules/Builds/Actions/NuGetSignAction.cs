/*
 * Builds the NuGet `sign` command line from the action's settings and checks that a single,
 * consistent way of choosing the signing certificate has been configured. The certificate password
 * is held twice: `_certificatePassword` holds the plain text, which is shown only as a mask, and
 * `PrivateCertificatePassword` holds the encrypted form. `UpdatePrivateProperties` (also run by
 * `OnDeserialized`) moves a newly entered plain value into the encrypted field, and
 * `SetProtectedProperties` decrypts it back. `GetCommandLine` reads only the encrypted field, so
 * the password must have been encrypted before the step runs. `Validate` enforces the certificate
 * rules before deferring to the base validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// NuGet Sign Action
    /// </summary>
    /// <remarks>
    /// Signs a pack of NuGet packages using certificates matching one of the specified search terms. 
    /// </remarks>
    [DataContract]
    [PlugIn("Package Managers", "NuGet Sign", DefaultInstanceName = "NuGet Sign [${Package}]", HelpUrlKey = "NuGetSignActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Certificate", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    [PlugInCategoryDescription("Certificate", "Either enter a Path to a certificate file, or the Store Location, Store Name, and Subject Name or Fingerprint, to locate a certificate in the certificate store.")]
    public class NuGetSignAction : NuGetActionBase
    {
        /// <summary>
        /// Plain-text password, or the mask or the "Not Copied" placeholder string; the public
        /// getter never hands back a real password from here.
        /// </summary>
        private string _certificatePassword;

        /// <summary>
        /// Paths to the NuGet packages to be signed.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Package(s)", Order = 1, IsRequired = true, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Specify paths to the .nupkg package files to sign. One path per line.", PlaceHolderText = "$Workspace$\\MyPackage.nupkg")]
        public string[] Packages { get; set; }

        /// <summary>
        /// Directory to save the signed packages to. If blank, the original packages are
        /// overwritten with the signed packages.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Output Directory", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, Description = @"Specify the directory where the signed package should be saved. Leave blank to overwrite to original package with the signed package. [-OutputDirectory]")]
        public string OutputDirectory { get; set; }

#region Certificate
        /// <summary>
        /// Full path to the certificate file to be used for signing. It should have the extension PFX.
        /// </summary>
        [DataMember]
        [PlugInProperty("Certificate", "Path", Order = 1, Group="Certificate", Type = PlugInPropertyType.Text, Expandable = true, Description = @"The path to the certificate file to be used to sign the package. [-CertificatePath]")]
        public string CertificatePath { get; set; }

        /// <summary>
        /// The location of the certificate store to search for the certificate.
        /// </summary>
        [DataMember]
        [PlugInProperty("Certificate", "Store Location", Order = 2, Group="Certificate", UseSmallInputBox = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter), Default = "CurrentUser", Description = "The location of the X.509 certificate store used to search for the certificate. [-CertificateStoreLocation]", HoverInformation = "Defaults to 'CurrentUser', the certificate store for the user the agent service is running under.")]
        public NuGetStoreLocation CertificateStoreLocation { get; set; }

        /// <summary>
        /// The name of the certificate store to search for the certificate.
        /// </summary>
        [DataMember]
        [PlugInProperty("Certificate", "Store Name", Order = 3, Group="Certificate", UseSmallInputBox = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "My", Description = "The name of the X.509 certificate store used to search for the certificate. [-CertificateStoreName]", HoverInformation = "Defaults to 'My', the certificate store for personal certificates.")]
        public NuGetStoreName CertificateStoreName { get; set; }

        /// <summary>
        /// A complete or partial subject name of the certificate to search for.
        /// </summary>
        /// <remarks>
        /// The search is a case-insensitive string comparison using the supplied value,
        /// which will find all certificates with the subject name containing that
        /// string, regardless of other subject values.
        /// </remarks>
        [DataMember]
        [PlugInProperty("Certificate", "Subject Name", Order = 4, Group="Certificate", Type = PlugInPropertyType.Text, Expandable = true, Description = @"The subject name of the certificate used to search for the certificate. [-CertificateSubjectName]", HoverInformation = "The search is a case-insensitive string comparison using the supplied value, which will find all certificates with the subject name containing that string, regardless of other subject values.")]
        public string CertificateSubjectName { get; set; }

        /// <summary>
        /// If the certificate was installed in a local certificate store, the SHA-1 hash of the certificate.
        /// </summary>
        /// <remarks>
        /// The fingerprint uniquely identifies the certificate to be used to sign the package.
        /// </remarks>
        [DataMember]
        [PlugInProperty("Certificate", "Fingerprint", Order = 5, Type = PlugInPropertyType.Text, Expandable = true, Group="Certificate", Description = @"The SHA-1 fingerprint of the certificate used to search a local certificate store for the certificate. [-CertificateFingerprint]")]
        public string CertificateFingerprint { get; set; }
        
        /// <summary>
        /// Private certificate password to protect the certificate.
        /// </summary>
        [DataMember]
        [PlugInProperty("Certificate", "Password", Order = 6, Type=PlugInPropertyType.Password, Group = "Certificate", Description = "[-CertificatePassword]", Expandable = true)]
        public string CertificatePassword
        {
            // Because a real password reads back as the mask, a value read and written back
            // unchanged is the mask, which `UpdatePrivateProperties` skips, so the stored
            // encrypted password survives an edit round trip.
            get
            {
                // If the value is null or a placeholder, return that, otherwise return a masked password string.
                return _certificatePassword == null || _certificatePassword == "_ʘʘ_(Not Copied)_ʘʘ_" ? _certificatePassword : "**********";
            }
            set
            {
                // Stored as given; encryption into `PrivateCertificatePassword` happens only when
                // `UpdatePrivateProperties` runs.
                _certificatePassword = value;
            }
        }

        /// <summary>
        /// Private encrypted value of certificate password.
        /// </summary>
        [DataMember]
        [PrivateField]
        public string PrivateCertificatePassword { get; set; }
#endregion

        /// <summary>
        /// Hash algorithm to use to generate the signature.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Hash Algorithm", Order = 2, Group = "Settings", Type=PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "SHA256", Description = "The hash algorithm to used to sign the package. Default is SHA256. [-HashAlgorithm]")]
        public NuGetHashAlgorithmName HashAlgorithm { get; set; }

        /// <summary>
        /// URL to an RFC 3161 timestamping server.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Timestamper", Order = 3, Group="Settings", Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "http://sha256timestamp.ws.symantec.com/sha256/timestamp", Description = @"URL to an RFC 3161 timestamping server. [-Timestamper]")]
        public string Timestamper { get; set; }

        /// <summary>
        /// Hash algorithm to use in the timestamp request.
        /// This must be a value that the timestamping server supports.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Timestamp Hash Algorithm", Order = 4, Group = "Settings", Type = PlugInPropertyType.Selection, Expandable = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "SHA256", Description = @"Hash algorithm to be used by the RFC 3161 timestamp server. Default is SHA256. [-TimestampHashAlgorithm]")]
        public NuGetHashAlgorithmName TimestampHashAlgorithm { get; set; }

        /// <summary>
        /// Overwrite any existing signature without asking first
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings", "Overwrite current signature.", Order = 5, Group = "Settings", Description = @"If not ticked, the command will fail if the package already has a signature. [-Overwrite]", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool Overwrite { get; set; }


        /// <summary>
        /// Emits "sign", then each package path, then the global arguments, then each option only
        /// when it is set or differs from its skip value (`None` or `My`), so unset settings add
        /// nothing.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();
            args.Add("sign");

            //
            // <package path> ... 
            //      The path to the package(s) to sign. These paths can use wildcards.
            //
            foreach (var package in context.ExpandSafeStrings(Packages, "Package(s)"))
            {
                // Each expanded package line is anchored to the workspace before being quoted, so
                // relative entries resolve against the workspace.
                var path = context.AnchorPathToWorkspace(package);
                args.Add(path, QuoteType.Arg);
            }

            // Global arguments go after the positional package paths and before the sign-specific
            // options.
            AddGlobalCommandLineArguments(context, args);

            // -CertificateFingerprint
            var fingerprint = context.ExpandStringWithMask(this.CertificateFingerprint, "Certificate Fingerprint");
            if (!string.IsNullOrWhiteSpace(fingerprint.Value))
            {
                // The expansion's masked form is passed along with the real value, so the
                // fingerprint need not appear as typed wherever the masked form is used.
                args.AddWithValue("-CertificateFingerprint", fingerprint.Value, QuoteType.Arg, maskedValue: fingerprint.MaskedValue);
            }

            // -CertificatePassword
            string certificatePassword;
            try
            {
                // Uses the encrypted field, not the `CertificatePassword` property, whose getter
                // returns only the mask; the decrypted text is then expanded, so it may contain
                // expressions.
                certificatePassword = context.ExpandSafeString(this.PrivateCertificatePassword.Decrypt());
            }
            catch
            {
                // Any failure in decrypting or expanding is replaced by this exception with a
                // fixed message; the inner exception's details are not carried over.
                throw new SteppingException("Error expanding Certificate Password");
            }
            if (!string.IsNullOrWhiteSpace(certificatePassword))
            {
                // Marked `secret` so the password argument is flagged separately from ordinary
                // values.
                args.AddWithValue("-CertificatePassword", certificatePassword, QuoteType.Arg, secret: true);
            }

            // -CertificatePath
            var certificatePath = context.ExpandSafeString(this.CertificatePath, "Certificate Path");
            if (!string.IsNullOrWhiteSpace(certificatePath))
            {
                var path = context.AnchorPathToWorkspace(certificatePath);
                args.AddWithValue("-CertificatePath", path, QuoteType.Arg);
            }

            // -CertificateStoreLocation 
            if (this.CertificateStoreLocation != NuGetStoreLocation.None)
            {
                // The enum member's name becomes the value, e.g. `CurrentUser` gives
                // "-CertificateStoreLocation CurrentUser"; `None` skips the option entirely.
                var storeLocation = Enum.GetName(typeof (NuGetStoreLocation), this.CertificateStoreLocation);
                args.AddWithValue("-CertificateStoreLocation", storeLocation);
            }

            // -CertificateStoreName 
            if (this.CertificateStoreName != NuGetStoreName.My)
            {
                // Only a store name other than `My` is written, so the default setting adds no
                // argument.
                var storeName = Enum.GetName(typeof (NuGetStoreName), this.CertificateStoreName);
                args.AddWithValue("-CertificateStoreName", storeName);
            }

            // -CertificateSubjectName
            var certSubjectName = context.ExpandStringWithMask(this.CertificateSubjectName, "Certificate Subject Name");
            if (!string.IsNullOrWhiteSpace(certSubjectName.Value))
            {
                args.AddWithValue("-CertificateSubjectName", certSubjectName.Value, QuoteType.Arg, maskedValue: certSubjectName.MaskedValue);
            }

            // -HashAlgorithm
            if (this.HashAlgorithm != NuGetHashAlgorithmName.None)
            {
                // The enum's description text, not its member name, is passed as the algorithm
                // value.
                var hash = EnumUtils.GetDescription(this.HashAlgorithm);
                args.AddWithValue("-HashAlgorithm", hash);
            }

            // -OutputDirectory
            var outputDirectory = context.ExpandSafeString(this.OutputDirectory, "Output Directory");
            if (!String.IsNullOrWhiteSpace(outputDirectory))
            {
                var path = context.AnchorPathToWorkspace(outputDirectory);
                args.AddWithValue("-OutputDirectory", path, QuoteType.Arg);
            }

            // -Overwrite
            if (this.Overwrite)
            {
                // Bare switch with no value; when unticked nothing is added.
                args.Add("-Overwrite");
            }

            // -Timestamper 
            var timestamper = context.ExpandStringWithMask(this.Timestamper, "Timestamper");
            if (!string.IsNullOrWhiteSpace(timestamper.Value))
            {
                args.AddWithValue("-Timestamper", timestamper.Value, QuoteType.Arg, maskedValue: timestamper.MaskedValue);
            }

            // -TimestampHashAlgorithm
            if (this.TimestampHashAlgorithm != NuGetHashAlgorithmName.None)
            {
                var tsHash = EnumUtils.GetDescription(this.TimestampHashAlgorithm);
                args.AddWithValue("-TimestampHashAlgorithm", tsHash);
            }

            // Callers get the arguments in the order they were added above.
            return args;
        }

        public override void SetProtectedProperties()
        {
            // Rebuilds the plain-text field from the encrypted one; a null encrypted value leaves
            // it null, and otherwise the result of `TryDecrypt` is used as returned.
            _certificatePassword = this.PrivateCertificatePassword == null ? null : this.PrivateCertificatePassword.TryDecrypt();
        }

        public override void UpdatePrivateProperties()
        {
            // Only a genuinely new value is encrypted; null, the mask and the "Not Copied"
            // placeholder all leave the existing encrypted password as it is.
            if (_certificatePassword != null && _certificatePassword != "**********" && _certificatePassword != "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                this.PrivateCertificatePassword = _certificatePassword.Encrypt();
            }
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Matched case-insensitively; the encrypted string is returned as is, not decrypted,
            // and other names go to the base class.
            if (propertyName.Equals("CertificatePassword", StringComparison.OrdinalIgnoreCase))
            {
                value = this.PrivateCertificatePassword;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("CertificatePassword", StringComparison.OrdinalIgnoreCase))
            {
                // The "Not Copied" placeholder is refused with false, so the stored encrypted
                // password is not replaced by the placeholder text.
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }
                // Any other value, including the mask text, is encrypted and stored, and true is
                // returned.
                this.PrivateCertificatePassword = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override void OnDeserialized()
        {
            // After deserialization, any plain-text password that arrived in
            // `_certificatePassword` is encrypted into `PrivateCertificatePassword`.
            this.UpdatePrivateProperties();
        }

        public override bool Validate(IExpansionContext context)
        {
            // Lines are joined with no separator, so only a list whose lines are all blank fails;
            // e.g. {"", "  "} joins to "  ", which is whitespace and throws.
            if (this.Packages == null || string.IsNullOrWhiteSpace(string.Join(string.Empty, this.Packages)))
            {
                throw new ValidationException("Packages are required");
            }

            if (!string.IsNullOrWhiteSpace(OutputDirectory))
            {
                // Only a non-blank directory is checked as a path expression; a blank one is
                // allowed.
                ExpressionUtils.ValidateExpressionPathField(OutputDirectory, "Output Directory");
            }

            if (!string.IsNullOrWhiteSpace(this.CertificatePath))
            {
                ExpressionUtils.ValidateExpressionPathField(this.CertificatePath, "Certificate Path");
            }

            // At least one of path, fingerprint or subject name must be given; store location and
            // store name alone do not count.
            if (string.IsNullOrWhiteSpace(this.CertificatePath) && string.IsNullOrWhiteSpace(this.CertificateFingerprint) && string.IsNullOrWhiteSpace(this.CertificateSubjectName))
            {
                throw new ValidationException("No certificate was provided.");
            }

            if (!string.IsNullOrWhiteSpace(this.CertificatePath))
            {
                // A certificate path must be the only certificate option. E.g. path plus
                // fingerprint gives the list {"Certificate Path", "Certificate Fingerprint"}, a
                // count of 2, so validation throws and names both.
                var certProps = new List<string> { "Certificate Path" };
                if (!string.IsNullOrWhiteSpace(this.CertificateFingerprint)) certProps.Add("Certificate Fingerprint");
                if (!string.IsNullOrWhiteSpace(this.CertificateSubjectName)) certProps.Add("Certificate Subject Name");
                // Any store location other than `None` counts as a conflicting option here,
                // whereas a store name counts only when it is not `My`.
                if(this.CertificateStoreLocation != NuGetStoreLocation.None) certProps.Add("Certificate Store Location");
                if (this.CertificateStoreName != NuGetStoreName.My) certProps.Add("Certificate Store Name");
                if (certProps.Count > 1)
                {
                    throw new ValidationException("Multiple options were used to specify a certificate (" + certProps.ToCommaDelimitedEnglishSentance() + "). If the Certificate Path is specified no other certificate options should be provided. ");
                }
            }

            // Fingerprint and subject name are mutually exclusive. This check uses IsNullOrEmpty,
            // so a whitespace-only value counts as set here, though it counted as blank in the
            // checks above.
            if (!String.IsNullOrEmpty(this.CertificateFingerprint) && !String.IsNullOrEmpty(this.CertificateSubjectName))
            {
                throw new ValidationException("Multiple options were used to specify a certificate. Specify either Certificate Fingerprint or Certificate Subject Name but not both.");
            }

            if (!string.IsNullOrWhiteSpace(this.Timestamper))
            {
                // A non-blank timestamper is validated as a URL expression.
                ExpressionUtils.ValidateExpressionUrlField(this.Timestamper, "Timestamper");
            }

            // The base validation runs only after all the checks above have passed without
            // throwing.
            return base.Validate(context);
        }

    }
}

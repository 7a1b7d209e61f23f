/*
 * Builds the command line for a Signotaur "sign" run from settings kept on a plug-in form, and
 * keeps the API key out of plain view. At build time GetCommandLine expands each text setting and
 * logs every validation error before throwing a single ValidationException. It then appends
 * switches in a fixed order, and most options are sent only when they differ from their defaults.
 * Validate applies similar checks to the raw, unexpanded values. The plaintext key lives only in
 * _apiKey and the encrypted copy in PrivateApiKey; SetProtectedProperties, UpdatePrivateProperties
 * and the deserialization hook move it between the two, while the ApiKey getter only hands out
 * null, the mask or the "(Not Copied)" marker string.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace Continua.Modules.Builds.Actions;

/// <summary>
/// This is a build action for signing files using the Signotaur .NET CLI Signing Client (Signotaur).
/// </summary>
[DataContract]
[PlugIn("Signing", "Signotaur Sign", DefaultInstanceName = "Signotaur Sign [${FilePatterns}]", HelpUrlKey = "SignotaurSignActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
[PlugInGroupOrder("Server", 1)]
[PlugInGroupOrder("Certificate", 2)]
[PlugInGroupOrder("Signature", 3)]
[PlugInGroupOrder("Verification", 4)]
[PlugInGroupOrder("Timestamp", 5)]
[PlugInGroupOrder("Settings", 6)]
[PlugInGroupOrder("Options", 7)]
[PlugInGroupOrder("Environment", 8)]
[PlugInCategoryDescription("API Key", "Provide the API key for authentication.")]
public class SignotaurSignAction : SignotaurBaseAction
{
    /// <summary>
    /// Holds the API key as set through the ApiKey setter or restored by SetProtectedProperties:
    /// plaintext, the ten-asterisk mask, the "(Not Copied)" marker string, or null. Code that needs
    /// the real value reads this field, because the ApiKey getter replaces every value other than
    /// null and the marker with the mask.
    /// </summary>
    private string _apiKey;
    public SignotaurSignAction() { }

    #region Files

    /// <summary>
    /// The files to be signed.
    /// </summary>
    [DataMember(Order = 2)]
    [PlugInProperty("Files", "Files", Order = 2, Type = PlugInPropertyType.Memo, MaxLength = 10240, Expandable = true,
        Patternable = true, Description = "The files to be signed. The files/patterns are relative to the Working Folder entered above. Specify one pattern/file path per line.", PlaceHolderText = "**.exe")]
    public string[] FilePatterns { get; set; }

    /// <summary>
    /// The path to a text file containing a list of file paths to sign.
    /// </summary>
    [DataMember(Order = 3)]
    [PlugInProperty("Files", "List File", Order = 3, Expandable = true, Description = "The path to a text file containing a list of file paths to sign. [--file-list]",
        HoverInformation = "This is helpful for signing multiple files at once without specifying each one in the command line. " +
        "Each line in the file should contain one file path, and you can use wildcards (e.g., *, ?, **) to match multiple files. " +
        "See <a href=\"https://docs.example/sn/1.0/client/client.html\" target=\"_blank\" >documentation</a> for details of the wildcards accepted by the tool.",
        PlaceHolderText = "$Source.MyRepository$\\signing\\filesToSign.txt")]
    public string ListFile { get; set; }

    #endregion

    #region Server

    /// <summary>
    /// The URL of the Signotaur server that will handle the signing operation.
    /// </summary>
    [DataMember(Order = 10)]
    [PlugInProperty("Server", "Signing Server URL", Group = "Server", Expandable = true, Order = 10, Description = "The URL of the Signotaur server that will handle the signing operation. [--sign-server]",
        HoverInformation = "<strong>Resolution priority:</strong><br/>" +
        "1. This field (maps to <code>--sign-server</code>)<br/>" +
        "2. <code>SIGNOTAUR_SERVER</code> environment variable<br/>" +
        "3. Config file (<code>%USERPROFILE%\\.signotaur\\config.json</code>)<br/><br/>" +
        "The URL must use HTTPS.",
        PlaceHolderText = "https://signserver:81")]
    public string SignServer { get; set; }

    /// <summary>
    /// Allows signing using a Signotaur server that is bound to an untrusted or invalid certificate.
    /// </summary>
    [DataMember(Order = 11)]
    [PlugInProperty("Server", "Allow untrusted server SSL certificate", Group = "Server", Order = 11, Type = PlugInPropertyType.Boolean, Description = "Allows signing using a Signotaur server that is bound to an untrusted or invalid certificate. [--allow-untrusted]",
        HoverInformation = "Use this option with caution, as it may expose you to security risks.",
        Default = "False")]
    public bool AllowUntrusted { get; set; }

    /// <summary>
    /// Selects how the API key is supplied.
    /// </summary>
    [DataMember(Order = 12)]
    [PlugInProperty("API Key", "API Key Source", Group = "Server", Order = 12, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Value", UseSmallInputBox = true,
        HoverInformation = "Value: enter the key directly (shown in command line as masked). " +
            "File: read from a file (plain text or dotenv format). " +
            "Environment Variable: read from an environment variable at build time.")]
    public ApiKeySource ApiKeySelection { get; set; }

    /// <summary>
    /// The value of the API key passed via --api-key.
    /// </summary>
    [DataMember(Order = 13)]
    [PlugInProperty("API Key", "Value", Group = "Server", Type = PlugInPropertyType.Password, Expandable = true, IsRequired = true, Order = 13, Description = "The value of the API key for authentication with the Signotaur server. [--api-key]", PlaceHolderText = "BgUCJBm7hwXROyQ5ttN_gmmI20Iwv6jSpXYGy0Dj2uLZ5Q23c=")]
    [VisibilityRule("ApiKeySelection", PlugInRuleOperator.EqualTo, "Value")]
    public string ApiKey { get => (_apiKey is null || _apiKey.Equals("_ʘʘ_(Not Copied)_ʘʘ_")) ? _apiKey : "**********"; set => _apiKey = value; }

    /// <summary>
    /// The encrypted version of the API key.
    /// </summary>
    [DataMember(Order = 14)]
    [PrivateField]
    public string PrivateApiKey { get; set; }

    /// <summary>
    /// The path to the file containing the API key: passed via --api-key-file.
    /// </summary>
    [DataMember(Order = 15)]
    [PlugInProperty("API Key", "File", Group = "Server", Expandable = true, IsRequired = true, Order = 15, Description = "Path to file containing API key. Alternative to Value field. [--api-key-file]",
        HoverInformation = "The file can be a plain text file containing just the API key, or a dotenv file with SIGNOTAUR_API_KEY=<key> format.",
        PlaceHolderText = "$Source.MyRepository$\\signing\\api_key.txt")]
    [VisibilityRule("ApiKeySelection", PlugInRuleOperator.EqualTo, "File")]
    public string ApiKeyFile { get; set; }

    /// <summary>
    /// The variable name to use with --api-key-name.
    /// </summary>
    [DataMember(Order = 16)]
    [PlugInProperty("API Key", "Environment Variable Name", Group = "Server", Expandable = true, Order = 16, Default="SIGNOTAUR_API_KEY", Description = "The variable name used when reading the API key from a dotenv-formatted API Key File, or from an environment variable. Defaults to SIGNOTAUR_API_KEY. [--api-key-name]",
        HoverInformation = "When API Key File points to a dotenv-formatted file, " +
            "this specifies which variable to extract (e.g., <code>MY_SIGNING_KEY=abc...</code>). " +
            "It is also the environment variable name checked as the lowest-priority API key source.")]
    [VisibilityRule("ApiKeySelection", PlugInRuleOperator.NotEqualTo, "Value")]

    public string ApiKeyName { get; set; }

    /// <summary>
    /// How far in advance of API key expiry the build should fail.
    /// </summary>
    [DataMember(Order = 17)]
    [PlugInProperty("API Key", "Fail If Expiring Within", Group = "Server", Order = 17, Type = PlugInPropertyType.TimeSpan, UseSmallInputBox = true, TimeSpanUnits = "Weeks,Days,Hours", Default = "0", Description = "Fail if API key expires within the specified duration. Set to 0 to disable the check. [--fail-if-expiring-within]",
        HoverInformation = "Checks the API key's expiration date before signing begins. " +
        "If the key expires within the specified duration, the operation fails with an error " +
        "instead of proceeding. This provides early warning to rotate API keys before they expire.")]
    public TimeSpan FailIfExpiringWithin { get; set; }

    /// <summary>
    /// The number of seconds to wait for the Signotaur server to respond.
    /// </summary>
    [DataMember(Order = 18)]
    [PlugInProperty("Server", "Request Timeout", Group = "Server", Order = 18, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default = "0", Description = "The request timeout for server requests in seconds. Default is 0 for automatic timeout calculation based on number of files. [--request-timeout]",
        HoverInformation="If the server takes longer than the specified time to respond, the operation will be aborted.")]
    public int RequestTimeoutInSeconds { get; set; }
    #endregion

    #region Certificate

    /// <summary>
    /// Selects how the signing certificate is specified on the Signotaur server.
    /// </summary>
    [DataMember(Order = 19)]
    [PlugInProperty("Certificate", "Selection Mode", Group = "Certificate", Order = 19, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Thumbprint", UseSmallInputBox = true, Description = "Choose how to identify the signing certificate on the Signotaur server.",
        HoverInformation = "Thumbprint provides the most precise identification. " +
            "Label is convenient for certificate rotation without updating build scripts. " +
            "Subject matches by Common Name (CN). " +
            "Config File defers to the certificate selector configured in the SignotaurTool config file (<code>%USERPROFILE%\\.signotaur\\config.json</code>.")]
    public CertificateSelectionMode CertificateSelection { get; set; }

    /// <summary>
    /// The thumbprint of the certificate to be used for signing.
    /// </summary>
    [DataMember(Order = 20)]
    [PlugInProperty("Certificate", "Thumbprint", Group = "Certificate", Expandable = true, IsRequired = true, Order = 20, Description = "The thumbprint of the certificate to be used for signing. [--thumbprint]",
        HoverInformation = "You can find the certificate thumbprint on the Signotaur server's certificate management page. " +
        "The thumbprint provides the most precise certificate identification. Can also be set as a default in the config file (<code>%USERPROFILE%\\.signotaur\\config.json</code>).", PlaceHolderText = "36DFCC0B0C37DD1B9AB75EFCAB6623745E6E94B6")]
    [VisibilityRule("CertificateSelection", PlugInRuleOperator.EqualTo, "Thumbprint")]
    public string Thumbprint { get; set; }

    /// <summary>
    /// The encrypted version of the certificate thumbprint.
    /// </summary>
    [DataMember(Order = 21)]
    public string PrivateThumbprint { get; set; }

    /// <summary>
    /// The certificate subject (CN) to match on the Signotaur server.
    /// </summary>
    [DataMember(Order = 22)]
    [PlugInProperty("Certificate", "Subject", Group = "Certificate", Expandable = true, IsRequired = true, Order = 22, Description = "The certificate subject (CN) to match on the Signotaur server. [--subject]",
        HoverInformation = "The certificate Common Name (CN) to match. " +
        "If multiple non-expired certificates share the same subject, the signing operation will fail. " +
        "For more reliable selection, prefer using a thumbprint or label.")]
    [VisibilityRule("CertificateSelection", PlugInRuleOperator.EqualTo, "Subject")]
    public string Subject { get; set; }

    /// <summary>
    /// A user-friendly label assigned to a certificate on the Signotaur server (e.g., 'production', 'test').
    /// </summary>
    [DataMember(Order = 23)]
    [PlugInProperty("Certificate", "Label", Group = "Certificate", Expandable = true, IsRequired = true, Order = 23, Description = "A user-friendly label assigned to a certificate on the Signotaur server (e.g., 'production', 'test'). [--label]",
        HoverInformation = "Labels are user-friendly identifiers (e.g., 'production', 'test') assigned to certificates " +
        "in the Signotaur server. When multiple non-expired certificates share the same label, the certificate " +
        "with the latest expiration date is automatically selected. This allows certificate renewal without " +
        "updating build scripts.")]
    [VisibilityRule("CertificateSelection", PlugInRuleOperator.EqualTo, "Label")]
    public string Label { get; set; }

    /// <summary>
    /// Additional X509 certificates to be added to the signature block.
    /// </summary>
    [DataMember(Order = 24)]
    [PlugInProperty("Certificate", "Additional Certificates", Type = PlugInPropertyType.Memo, Group = "Certificate", Order = 24, MaxLength = 10240, Expandable = true, Description = "Additional X509 certificates to add to the signature block. Specify one certificate file path per line. [--additional-certs]",
        HoverInformation = "This is useful for including intermediate or root certificates that may be necessary for validation.")]
    public string[] AdditionalCerts { get; set; }

    #endregion

    #region Signature

    /// <summary>
    /// The file digest algorithm to use for creating file signatures.
    /// </summary>
    [DataMember(Order = 30)]
    [PlugInProperty("Signature", "File Digest Algorithm", Type = PlugInPropertyType.Selection, Group = "Signature", Order = 30, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
        ValueOptionsGetterExcludeDisplayNames = "None", Default = "SHA256", UseSmallInputBox = true, IsRequired = true, Description = "The file digest algorithm to use for creating file signatures. [--file-digest]",
        HoverInformation = "SHA256 is the most widely supported and recommended for general use. SHA384 and SHA512 provide stronger hashing but may not be supported by all verification tools.")]
    public SignotaurDigestAlgorithm FileDigestAlgorithm { get; set; }

    /// <summary>
    /// A description of the signed content.
    /// </summary>
    [DataMember(Order = 31)]
    [PlugInProperty("Signature", "Description", Group = "Signature", Expandable = true, Order = 31, Description = "A description of the signed content. [--description]",
        HoverInformation = "This description will be embedded in the signature and should provide context about the content being signed.")]
    public string Description { get; set; }

    /// <summary>
    /// A URL for an expanded description of the signed content.
    /// </summary>
    [DataMember(Order = 32)]
    [PlugInProperty("Signature", "Description URL", Group = "Signature", Expandable = true, Order = 32, Description = "A URL for an expanded description of the signed content. [--description-url]",
        HoverInformation = "This URL can point to a webpage or document that provides more detailed information about the signed files.")]
    public string DescriptionUrl { get; set; }

    /// <summary>
    /// Generate page hashes for executable files. ONLY for executable files that have a valid PE header, will be ignored otherwise.
    /// </summary>
    [DataMember(Order = 33)]
    [PlugInProperty("Signature", "Generate page hashes for executable files",
        Description = "This is useful for ensuring the integrity of the executable's pages and can help detect tampering. [--page-hashing | --no-page-hashing]",
        HoverInformation="Page hashing is only supported for executable files that have a valid PE header. " +
        "This option will be ignored for files that do not meet this criteria. If default is specified, " +
        "the system’s current configuration for page hashing will be used. If not explicitly configured, " +
        "the default behaviour is to exclude page hashes. This setting is influenced by system-wide policies " +
        "or defaults, such as those set by the WintrustSetDefaultIncludePEPageHashes function.",
        Order = 33, Type = PlugInPropertyType.Selection, Group = "Signature", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
        Default = "Default", UseSmallInputBox = true)]
    public TrueFalseDefault PageHashing { get; set; }

    /// <summary>
    /// Append the signature to the file. If there is no primary signature in the file, this signature becomes the primary one.
    /// </summary>
    [DataMember(Order = 34)]
    [PlugInProperty("Signature", "Append the signature to the file", Group = "Signature", Order = 34, Type = PlugInPropertyType.Boolean, Description = "If no primary signature exists, this signature will become the primary one. [--append-signature]",
        HoverInformation="This is useful for signing files multiple times without overwriting existing signatures.",
        Default = "False")]
    public bool AppendSignature { get; set; }

    /// <summary>
    /// Create a dual signature by first adding a SHA-1 signature, then appending the primary signature.
    /// </summary>
    [DataMember(Order = 34)]
    [PlugInProperty("Signature", "Add SHA-1 Signature", Group = "Signature", Order = 34, Type = PlugInPropertyType.Boolean, Description = "Create dual signatures: SHA-1 first (for legacy Windows XP/7), then primary signature appended. [--add-sha1-signature]",
        HoverInformation = "WARNING: SHA-1 is DEPRECATED and cryptographically broken. Use only for legacy support. Appending signatures is only officially supported on Windows Server 2022/Windows 11 or later; may not work reliably on Windows 10.",
        Default = "False")]
    public bool AddSha1Signature { get; set; }

    /// <summary>
    /// The name of the application or product (used only when signing ClickOnce and VSTO manifest files).
    /// </summary>
    [DataMember(Order = 35)]
    [PlugInProperty("Signature", "Application Name", Group = "Signature", Expandable = true, Order = 35, Description = "The name of the application or product (used only when signing ClickOnce and VSTO manifests). [--application-name]")]
    public string Application { get; set; }

    #endregion

    #region Verification
    /// <summary>
    /// If not set, the chain is not verified (default).
    /// </summary>
    [DataMember(Order = 36)]
    [PlugInProperty("Verification", "Verify certificate chain before signing", Group = "Verification", Order = 36, Type = PlugInPropertyType.Boolean, Description = "If not set, the chain is not verified (default). When enabled, the Revocation Check Mode and Ignore Untrusted Root options become available. [--verify-cert-chain]",
        Default = "False")]
    public bool VerifyCertificateChain { get; set; }

    /// <summary>
    /// Determines how certificate revocation is checked when VerifyCertificateChain is enabled.
    /// </summary>
    [DataMember(Order = 37)]
    [PlugInProperty("Verification", "Revocation Check Mode", Group = "Verification", Type = PlugInPropertyType.Selection, Order = 37, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
        Default = "Online", UseSmallInputBox = true, Description = "Specify the certificate revocation check mode. [--revocation-mode]",
        HoverInformation = "Determines how certificate revocation is checked when <code>--verify-cert-chain</code> is enabled:<br/>" +
        @"<ul>
  <li><b>Online</b> – Perform live checks against Certificate Revocation Lists (CRL) and Online Certificate Status Protocol (OCSP) servers (default).</li>
  <li><b>Offline</b> – Use cached CRL/OCSP information only, which can speed signing if network access is restricted.</li>
  <li><b>NoCheck</b> – Skip all revocation checking, increasing the risk of accepting revoked certificates.</li>
</ul>")]
    [VisibilityRule("VerifyCertificateChain", PlugInRuleOperator.EqualTo, "True")]
    public RevocationCheckMode RevocationMode { get; set; }

    /// <summary>
    /// Ignore untrusted root errors when verifying the certificate chain.
    /// </summary>
    [DataMember(Order = 38)]
    [PlugInProperty("Verification", "Ignore untrusted root", Group = "Verification", Order = 38, Type = PlugInPropertyType.Boolean, Description = "Ignore untrusted root errors when verifying the certificate chain. [--ignore-untrusted-root]",
        Default = "False")]
    [VisibilityRule("VerifyCertificateChain", PlugInRuleOperator.EqualTo, "True")]
    public bool IgnoreUntrustedRoot { get; set; }

    #endregion

    #region Timestamp
    /// <summary>
    /// The URL of the RFC 3161 timestamp server.
    /// </summary>
    [DataMember(Order = 40)]
    [PlugInProperty("Timestamp", "Timestamp Server URL", Group = "Timestamp", Expandable = true, Order = 40, Description = "The URL of the RFC 3161 timestamp server. [--timestamp-server]",
        HoverInformation = "Time stamping is important for proving when a file was signed. " +
        "If this option is not included, the signed file will not be timestamped, " +
        "and a warning will be generated if timestamping fails.")]
    public string TimestampServerURL { get; set; }

    /// <summary>
    /// The digest algorithm used by the RFC 3161 time stamp server. This option is required if the time stamp server URL is provided.
    /// </summary>
    [DataMember(Order = 41)]
    [PlugInProperty("Timestamp", "Timestamp Digest Algorithm", Type = PlugInPropertyType.Selection, Group = "Timestamp", Order = 41, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
        Default = "None", UseSmallInputBox = true, Description = "The digest algorithm used by the RFC 3161 timestamp server. This option is required if the Timestamp Server URL is provided. [--timestamp-digest]",
        HoverInformation = "Must be specified when a Timestamp Server URL is provided. " +
        "The algorithm must be supported by the timestamp server. SHA256 is the most common choice.")]
    public SignotaurDigestAlgorithm TimestampDigestAlgorithm { get; set; }

    /// <summary>
    /// The URLs of fallback RFC 3161 time stamp servers to try if the primary time stamp server fails. One or more servers can be specified, one per line.
    /// </summary>
    [DataMember(Order = 42)]
    [PlugInProperty("Timestamp", "Fallback Timestamp Server URL(s)", Type = PlugInPropertyType.Memo, Group = "Timestamp", Order = 42, MaxLength = 10240, Expandable = true, Description = "One or more URLs for RFC 3161-compliant timestamp servers to use as fallbacks if the primary timestamp server fails. Specify one server url per line. [--fallback-timestamp-server]",
        HoverInformation = "The servers are tried sequentially, stopping at the first successful response.")]
    public string[] FallbackTimestampServerURLs { get; set; }

    /// <summary>
    /// Perform the timestamping as a separate step from the signing operation. This is automatically enabled if fallback servers are specified.
    /// </summary>
    [DataMember(Order = 43)]
    [PlugInProperty("Timestamp", "Separate timestamping step", Group = "Timestamp", Order = 43, Type = PlugInPropertyType.Boolean, Description = "Perform timestamping as a separate step after signing rather than during the signing operation. Automatically enabled when fallback timestamp servers are specified. [--separate-timestamp]",
        HoverInformation="Separate timestamping can improve reliability by allowing the signing step to succeed " +
        "independently of the timestamp server. If any fallback timestamp server URLs are specified, " +
        "this option is enabled automatically.",
        Default = "False")]
    [VisibilityRule("TimestampServerURL", PlugInRuleOperator.NotEqualTo, "")]
    [VisibilityRule("FallbackTimestampServerURLs", PlugInRuleOperator.EqualTo, "")]
    public bool SeparateTimestampStep { get; set; }

    #endregion

    #region Settings
    /// <summary>
    /// Verify the signature after signing.
    /// </summary>
    [DataMember(Order = 50)]
    [PlugInProperty("Verification", "Verify signature after signing", Group = "Verification", Order = 50, Type = PlugInPropertyType.Boolean, Description = "Verify each file's signature after signing to ensure it is valid. [--verify]",
        HoverInformation = "When enabled, each file's digital signature is verified immediately after signing. " +
        "If verification fails, the file is reported as an error. When `Strict lifetime enforcement` is also enabled, the signature validity is constrained to " +
        "the certificate's validity period.",
        Default = "False")]
    public bool Verify { get; set; }

    /// <summary>
    /// Strictly enforce signature validity to the certificate's validity period when verifying.
    /// </summary>
    [DataMember(Order = 51)]
    [PlugInProperty("Verification", "Strict lifetime enforcement", Group = "Verification", Order = 51, Type = PlugInPropertyType.Boolean, Description = "Strictly enforce signature validity to the certificate's validity period when verifying. [--strict-lifetime]",
        HoverInformation = "When enabled and a timestamp is present, signature validity is strictly enforced to match the certificate's validity period during verification.",
        Default = "False")]
    [VisibilityRule("Verify", PlugInRuleOperator.EqualTo, "True")]
    public bool EnforceSignatureLifetime { get; set; }

    /// <summary>
    /// Skip any files that already have a digital signature.
    /// </summary>
    [DataMember(Order = 52)]
    [PlugInProperty("Settings", "Skip previously signed files", Group = "Settings", Order = 52, Type = PlugInPropertyType.Boolean, Description = "Skip any files that already have a digital signature. [--skip-signed]",
        HoverInformation = "When enabled, files that already contain a valid signature are skipped rather than being re-signed. " +
        "This has no effect when Append Signature is enabled, as appending adds an additional signature alongside the existing one.",
        Default = "False")]
    public bool SkipSigned { get; set; }

    /// <summary>
    /// Continue signing any other files, if an error occurs while signing a file.
    /// </summary>
    [DataMember(Order = 53)]
    [PlugInProperty("Settings", "Continue on failure", Group = "Settings", Order = 53, Type = PlugInPropertyType.Boolean, Description = "Continue signing subsequent files even if an error occurs while signing a file. [--continue-on-fail]",
        HoverInformation = "This option is useful for batch signing scenarios where you want to attempt to sign all files regardless of individual failure.",
        Default = "False")]
    public bool ContinueOnFail { get; set; }

    /// <summary>
    /// The maximum number of concurrent file signing operations. Adjust based on your machine's capabilities. The default setting usually suffices.
    /// </summary>
    [DataMember(Order = 54)]
    [PlugInProperty("Settings", "Max Degree Of Parallelism", Group = "Settings", Order = 54, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default = "4", Description = "The maximum number of concurrent file signing operations. [--max-degree-of-parallelism]",
        HoverInformation="This setting allows you to control the degree of parallelism to optimize performance. The default value is 4, " +
        "but you can adjust this based on the capabilities of your machine.")]
    public int MaxDegreeOfParallelism { get; set; }

    /// <summary>
    /// Automatically check for and install updates to Signotaur before performing the signing operation. If an update is installed, the updated version is restarted with the same command line arguments, excluding this argument.
    /// </summary>
    [DataMember(Order = 55)]
    [PlugInProperty("Settings", "Automatically check for and install updates before signing.", Group = "Settings", Order = 55, Type = PlugInPropertyType.Boolean, Description = "If an update is installed, the updated version is restarted with the same command line arguments, excluding this argument. [--auto-self-update]",
        Default = "False")]
    public bool AutoSelfUpdate { get; set; }

    /// <summary>
    /// The method by which the automatic self-update determines when to update.
    /// </summary>
    [DataMember(Order = 57)]
    [PlugInProperty("Settings", "Update Mode", Group = "Settings", Order = 57, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "SourceHash", UseSmallInputBox = true, Description = "Specify how the automatic self-update feature determines when to update. [--update-mode]",
        HoverInformation = "Controls how <code>--auto-self-update</code> decides whether a new version should be installed:<br/>" +
        @"<ul>
  <li><b>SourceHash</b> – Default. Update only when the hash of the source code has changed. This prevents unnecessary updates when only the version number changes.</li>
  <li><b>Version</b> – Update to every new released version, even if the source code is unchanged.</li>
</ul>")]
    [VisibilityRule("AutoSelfUpdate", PlugInRuleOperator.EqualTo, "True")]
    public UpdateMode UpdateMode { get; set; }

    /// <summary>
    /// Log detailed output of the signing process.
    /// </summary>
    [DataMember(Order = 56)]
    [PlugInProperty("Options", "Verbose logging", Group = "Options", Order = 55, Type = PlugInPropertyType.Boolean, Description = "Log detailed output of the signing process. [--verbose]",
        Default = "False")]
    public bool Verbose { get; set; }


    #endregion

    /// <summary>
    /// Expands the settings against the build context, validates them and turns them into Signotaur
    /// arguments. Validation runs in two rounds. The first covers the folder, files, server,
    /// certificate selector and timestamp URLs, and it throws before any argument is added. The
    /// second covers the API key source after "sign", the files and the server have been appended.
    /// Each round logs every problem it finds before throwing, so one failed build reports all of
    /// them together.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
        // Collects failures so that each check can log its own message before one
        // ValidationException is thrown.
        var hasErrors = false;
        var arguments = new ProcessArguments(" ");
        MaskedString apiKey = null;
        string apiKeyFilePath = null;
        string apiKeyName = null;
        string signServer = null;
        string thumbprint = null;
        string subject = null;
        string label = null;
        string description = null;
        string descUrl = null;
        string appName = null;
        string timestampServer = null;
        // Arrays start empty and strings start null, so the checks after the try block still have
        // defined values if an expansion throws. Example: if expanding Working Folder throws,
        // workingFolderPath stays null and "Working Folder is required" is logged next to the
        // exception message.
        string[] additionalCertFilePaths = [];
        string[] filePatterns = [];
        string workingFolderPath = null;
        string listFilePath = null;
        string[] fallbackTimetampServerURLS = [];
        SignotaurDigestAlgorithm timestampAlgorithm;
        int filesFound;
        string additionalCertsTrimmed;
        bool useSeparateTimestampStep;
        string privateApiKey;
        // All expansions share one try, so the first one that throws skips every expansion after
        // it; the skipped values keep their initial values, and the checks below may add further
        // messages for them.
        try
        {
            workingFolderPath = context.ExpandSafeString(WorkingFolder, "Working Folder");
            // The anchored folder is the base that AddFiles later matches FilePatterns against.
            workingFolderPath = context.AnchorPathToWorkspace(workingFolderPath);
            filePatterns = context.ExpandSafeStrings(FilePatterns, "Files");
            // A blank List File is kept as an empty string without being expanded; otherwise the
            // expanded path is anchored like the working folder, and its existence is checked
            // further down.
            listFilePath = string.IsNullOrWhiteSpace(ListFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ListFile, "List File"));

            // The key is read from its encrypted copy rather than from ApiKey, whose getter would
            // return the mask; the null-conditional leaves privateApiKey null when no encrypted
            // key is stored.
            privateApiKey = PrivateApiKey?.Decrypt();
            // The result carries both the real key in Value and a display form in MaskedValue, and
            // both are used when --api-key is added.
            apiKey = context.ExpandStringWithMask(privateApiKey, "API Key");
            apiKeyFilePath = string.IsNullOrWhiteSpace(ApiKeyFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ApiKeyFile, "API Key File"));
            // Expanded whatever the API Key Source is, but it only reaches the command line in
            // File and Environment Variable modes.
            apiKeyName = context.ExpandSafeString(ApiKeyName, "API Key Environment Variable Name");

            signServer = context.ExpandSafeString(SignServer, "Signing Server URL");
            thumbprint = context.ExpandSafeString(Thumbprint, "Thumbprint");
            subject = context.ExpandSafeString(Subject, "Subject");
            label = context.ExpandSafeString(Label, "Label");
            description = context.ExpandSafeString(Description, "Description");
            descUrl = context.ExpandSafeString(DescriptionUrl, "Description URL");
            appName = context.ExpandSafeString(Application, "Application Name");
            timestampServer = context.ExpandSafeString(TimestampServerURL, "Timestamp Server URL");
            additionalCertFilePaths = context.ExpandSafeStrings(AdditionalCerts, "Additional Certificates");
            fallbackTimetampServerURLS = context.ExpandSafeStrings(FallbackTimestampServerURLs, "Fallback Timestamp Server URLs");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; execution goes on into the remaining checks
            // instead of stopping here.
            context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
            hasErrors = true;
        }

        // Checked after the try, so an expansion that yields an empty string is caught as well as
        // one that threw.
        if (string.IsNullOrWhiteSpace(workingFolderPath))
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "Working Folder is required"));
            hasErrors = true;
        }

        // Files are optional only when a List File is given. A null array, an empty array and an
        // array holding only blank lines all count as having no patterns.
        if (filePatterns == null || filePatterns.Length == 0 || filePatterns.All(string.IsNullOrWhiteSpace))
        {
            if (string.IsNullOrWhiteSpace(listFilePath))
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Files or List File is required"));
                hasErrors = true;
            }
        }

        // File here is the Alphaleonis filesystem type imported above. A missing list file is
        // reported now, before AddFiles has run.
        if (!string.IsNullOrWhiteSpace(listFilePath) && !File.Exists(listFilePath))
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "List File does not exist"));
            hasErrors = true;
        }

        if (string.IsNullOrWhiteSpace(signServer))
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL is required"));
            hasErrors = true;
        }
        else if (!Uri.TryCreate(signServer, UriKind.Absolute, out Uri signServerUri) || signServerUri == null)
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL is invalid"));
            hasErrors = true;
        }
        else if (!string.Equals(signServerUri.Scheme, "https", StringComparison.InvariantCultureIgnoreCase))
        {
            context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL must be https"));
            hasErrors = true;
        }

        // Only the field for the chosen mode is required. ConfigFile has no case, so it needs none
        // of the three fields.
        switch (CertificateSelection)
        {
            case CertificateSelectionMode.Thumbprint:
                if (string.IsNullOrWhiteSpace(thumbprint))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Thumbprint is required when Certificate Selection Mode is Thumbprint"));
                    hasErrors = true;
                }
            break;
            case CertificateSelectionMode.Subject:
                if (string.IsNullOrWhiteSpace(subject))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Subject is required when Certificate Selection Mode is Subject"));
                    hasErrors = true;
                }
              break;
            case CertificateSelectionMode.Label:
                if (string.IsNullOrWhiteSpace(label))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Label is required when Certificate Selection Mode is Label"));
                    hasErrors = true;
                }
               break;
        }

        // Read once, so that the same value drives both this check and the --timestamp-digest
        // switch further down.
        timestampAlgorithm = TimestampDigestAlgorithm;
        // The digest and the URL form are checked only when a primary timestamp server is given.
        // Unlike the signing server, this URL does not need the https scheme.
        if (!string.IsNullOrWhiteSpace(timestampServer))
        {
            if (timestampAlgorithm == SignotaurDigestAlgorithm.None)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Timestamp Digest Algorithm is required if Timestamp Server URL is provided"));
                hasErrors = true;
            }

            if (!Uri.TryCreate(timestampServer, UriKind.Absolute, out Uri timestampUri) || timestampUri == null)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Timestamp Server URL is invalid"));
                hasErrors = true;
            }
        }

        // Each fallback entry is parsed on its own and each invalid one logs a separate message,
        // so two bad lines produce two identical errors.
        if (fallbackTimetampServerURLS != null && fallbackTimetampServerURLS.Length > 0)
        {
            foreach (var serverUrl in fallbackTimetampServerURLS)
            {
                if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri fallbackUri) || fallbackUri == null)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Fallback Timestamp Server URL is invalid"));
                    hasErrors = true;
                }

            }
        }

        // The first round ends here, so none of these failures reaches argument building.
        if (hasErrors)
        {
            throw new ValidationException("One or more required fields are missing or invalid");
        }

        // The subcommand goes first, and every switch added below follows it.
        arguments.Add("sign");

        filesFound = 0;
        if (filePatterns != null)
        {
            // AddFiles is inherited; its return value is taken as the number of files the patterns
            // found under the working folder.
            filesFound = AddFiles(arguments, filePatterns, workingFolderPath);
        }

        // Finding no files is fatal only when there is no List File. Example: "**.exe" matching
        // nothing still proceeds when a list file path is set, and the files are then taken from
        // that list.
        if (filesFound == 0 && string.IsNullOrWhiteSpace(listFilePath))
        {
            throw new ValidationException("No matching Files were found and List File has not been specified");
        }

        if (!string.IsNullOrWhiteSpace(listFilePath))
        {
            // The list file path is always quoted, and the first round has already confirmed that
            // the file exists.
            arguments.AddWithValue("--file-list", listFilePath.Trim(), QuoteType.AlwaysQuote);
        }

        // signServer cannot be blank here, because the first round rejects blank or failed
        // expansions before this point.
        arguments.AddWithValue("--sign-server", signServer.Trim());

        // This is the second validation round. Value mode requires a non-blank expanded key and
        // File mode requires a path. Environment Variable mode requires nothing, since the
        // variable name may be left at its default.
        switch (ApiKeySelection)
        {
            case ApiKeySource.Value:
                if (string.IsNullOrWhiteSpace(apiKey?.Value))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "API Key is required when API Key Source is Value"));
                    hasErrors = true;
                }
                else
                {
                    // The plain key is what the process receives. The masked value is passed
                    // alongside it, which matches the hover text saying the key is shown masked in
                    // the command line.
                    arguments.AddWithValue("--api-key", apiKey.Value.Trim(), QuoteType.Auto, false, SecretType.None, apiKey.MaskedValue);
                }
                break;
            case ApiKeySource.File:
                if (string.IsNullOrWhiteSpace(apiKeyFilePath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "API Key File is required when API Key Source is File"));
                    hasErrors = true;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(apiKeyFilePath))
                    {
                        arguments.AddWithValue("--api-key-file", apiKeyFilePath.Trim(), QuoteType.AlwaysQuote);
                    }
                    // SIGNOTAUR_API_KEY is the setting's default and is left off. The comparison
                    // is exact and case-sensitive, so "signotaur_api_key" would still be passed.
                    if (!string.IsNullOrWhiteSpace(apiKeyName) && apiKeyName != "SIGNOTAUR_API_KEY")
                    {
                        arguments.AddWithValue("--api-key-name", apiKeyName.Trim(), QuoteType.AlwaysQuote);
                    }
                }
                break;
            case ApiKeySource.EnvironmentVariable:
                // Same rule as in File mode: only a name other than the default is sent.
                if (!string.IsNullOrWhiteSpace(apiKeyName) && apiKeyName != "SIGNOTAUR_API_KEY")
                {
                    arguments.AddWithValue("--api-key-name", apiKeyName.Trim(), QuoteType.AlwaysQuote);
                }
                break;
        }

        // This second throw covers only the API key errors found in the switch above; the
        // arguments built so far are discarded with the exception.
        if (hasErrors)
        {
            throw new ValidationException("One or more required fields are missing or invalid");
        }

        // Zero disables the check, as the setting's description states; any other span is
        // formatted by the inherited FormatDurationArg.
        if (FailIfExpiringWithin != TimeSpan.Zero)
        {
            arguments.AddWithValue("--fail-if-expiring-within", FormatDurationArg(FailIfExpiringWithin));
        }

        // Each mode sends only its own selector, so values left in the hidden fields of other
        // modes are ignored. ConfigFile sends nothing and leaves the choice to the tool's config
        // file. Subject and label are always quoted, while the thumbprint uses the default
        // quoting.
        switch (CertificateSelection)
        {
            case CertificateSelectionMode.Thumbprint:
                if (!string.IsNullOrWhiteSpace(thumbprint))
                {
                    arguments.AddWithValue("--thumbprint", thumbprint.Trim());
                }
            break;
            case CertificateSelectionMode.Subject:
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    arguments.AddWithValue("--subject", subject.Trim(), QuoteType.AlwaysQuote);
                }
              break;
            case CertificateSelectionMode.Label:
                if (!string.IsNullOrWhiteSpace(label))
                {
                    arguments.AddWithValue("--label", label.Trim(), QuoteType.AlwaysQuote);
                }
               break;
        }

        // Description and application name are always quoted; the description URL uses the default
        // quoting.
        if (!string.IsNullOrWhiteSpace(description))
        {
            arguments.AddWithValue("--description", description.Trim(), QuoteType.AlwaysQuote);
        }

        if (!string.IsNullOrWhiteSpace(descUrl))
        {
            arguments.AddWithValue("--description-url", descUrl.Trim());
        }

        if (!string.IsNullOrWhiteSpace(appName))
        {
            arguments.AddWithValue("--application-name", appName.Trim(), QuoteType.AlwaysQuote);
        }

        // All certificate paths are joined into one comma-delimited, unquoted value, so a single
        // --additional-certs switch carries the whole list.
        additionalCertsTrimmed = additionalCertFilePaths.ToCommaDelimitedList(IEnumerableExtensions.Quotes.NeverQuote, true);
        if (!string.IsNullOrWhiteSpace(additionalCertsTrimmed))
        {
            arguments.AddWithValue("--additional-certs", additionalCertsTrimmed.Trim());
        }

        // None is skipped here; Validate rejects it, and the property's attribute leaves it out of
        // the offered options. Enum.GetName sends the member name, so SHA256 gives "--file-digest
        // SHA256".
        if (FileDigestAlgorithm != SignotaurDigestAlgorithm.None)
            arguments.AddWithValue("--file-digest", Enum.GetName(typeof(SignotaurDigestAlgorithm), FileDigestAlgorithm));

        // Default sends nothing and leaves the choice to the system setting. Otherwise the
        // matching switch is passed.
        if (PageHashing != TrueFalseDefault.Default)
            arguments.Add(PageHashing == TrueFalseDefault.True ? "--page-hashing" : "--no-page-hashing");

        // SeparateTimestampStep is honoured only when a primary timestamp server is set; otherwise
        // the flag stays false whatever the property holds.
        useSeparateTimestampStep = false;
        if (!string.IsNullOrWhiteSpace(timestampServer))
        {
           arguments.AddWithValue("--timestamp-server", timestampServer.Trim(), QuoteType.AlwaysQuote);

            useSeparateTimestampStep = SeparateTimestampStep;
        }

        // Fallback servers follow the primary one, with one switch per URL in the order they were
        // entered.
        if (fallbackTimetampServerURLS != null && fallbackTimetampServerURLS.Length > 0)
        {
            foreach (var serverUrl in fallbackTimetampServerURLS)
            {
                arguments.AddWithValue("--fallback-timestamp-server", serverUrl.Trim(), QuoteType.AlwaysQuote);
                // Any fallback URL turns the --separate-timestamp switch off, because the
                // setting's hover text says the tool enables separate timestamping by itself when
                // fallbacks are given. Setting the flag inside the loop has the same effect as
                // setting it once.
                useSeparateTimestampStep = false;
            }
        }

        if (useSeparateTimestampStep)
        {
            arguments.Add("--separate-timestamp");
        }

        // Sent whenever an algorithm is chosen, whether or not a timestamp server URL was given.
        if (timestampAlgorithm != SignotaurDigestAlgorithm.None)
        {
            arguments.AddWithValue("--timestamp-digest", Enum.GetName(typeof(SignotaurDigestAlgorithm), timestampAlgorithm));
        }

        if (AppendSignature)
        {
            arguments.Add("--append-signature");
        }

        if (AddSha1Signature)
        {
            arguments.Add("--add-sha1-signature");
        }

        // The revocation mode is always sent with chain verification, even when it is Online, the
        // default. When verification is off, neither the mode nor the untrusted-root switch is
        // sent, whatever their stored values.
        if (VerifyCertificateChain)
        {
            arguments.Add("--verify-cert-chain");
            arguments.AddWithValue("--revocation-mode", Enum.GetName(typeof(RevocationCheckMode), RevocationMode));
            if (IgnoreUntrustedRoot)
            {
                arguments.Add("--ignore-untrusted-root");
            }
        }

        // Sent only when it differs from 4, the setting's default; any other value, including 0,
        // goes out as it is.
        if (MaxDegreeOfParallelism != 4)
            arguments.AddWithValue("--max-degree-of-parallelism", MaxDegreeOfParallelism.ToString());

        if (Verify) arguments.Add("--verify");

        // Checked on its own rather than only when Verify is on; the visibility rule hides the
        // field but does not clear its stored value.
        if (EnforceSignatureLifetime) arguments.Add("--strict-lifetime");

        if (AutoSelfUpdate)
        {
            arguments.Add("--auto-self-update");
            // SourceHash is the default mode and is not sent, and no mode is ever sent without
            // --auto-self-update.
            if (UpdateMode != UpdateMode.SourceHash)
            {
                arguments.AddWithValue("--update-mode", Enum.GetName(typeof(UpdateMode), UpdateMode));
            }
        }

        if (ContinueOnFail) arguments.Add("--continue-on-fail");

        if (AllowUntrusted) arguments.Add("--allow-untrusted");

        // The inherited AddCommonArguments adds its switches at this point, between
        // --allow-untrusted and --verbose.
        AddCommonArguments(arguments, context);

        if (Verbose) arguments.Add("--verbose");

        // The description says 0 leaves the timeout to the tool, so only a non-zero value is sent.
        if(RequestTimeoutInSeconds != 0)
            arguments.AddWithValue("--request-timeout", RequestTimeoutInSeconds.ToString());

        if (SkipSigned) arguments.Add("--skip-signed");

        return arguments;
    }

    /// <summary>
    /// Checks the stored, unexpanded values. Each failure throws at once, so only the first problem
    /// is reported, unlike GetCommandLine. When every local check passes, the result comes from the
    /// base class.
    /// </summary>
    public override bool Validate(IExpansionContext context)
    {
        if (string.IsNullOrWhiteSpace(SignServer))
        {
            throw new ValidationException("Signing Server URL is required");
        }

        // Environment Variable mode needs nothing here, because the variable name has a default.
        switch(ApiKeySelection)
        {
            case ApiKeySource.Value:
                // Reads _apiKey rather than ApiKey. The getter turns any stored value other than
                // null and the marker into the mask, so an empty or whitespace key would look
                // filled. Example: with _apiKey set to " ", ApiKey returns "**********", but this
                // test rejects it. The marker also counts as missing.
                if(_apiKey is null || string.IsNullOrWhiteSpace(_apiKey) || _apiKey.Equals("_ʘʘ_(Not Copied)_ʘʘ_"))
                {
                    throw new ValidationException("Value is required when API Key Source is Value");
                }
                break;
            case ApiKeySource.File:
                if (string.IsNullOrWhiteSpace(ApiKeyFile))
                {
                    throw new ValidationException("File is required when API Key Source is File");
                }
                // Only the raw path expression is checked; the key file itself is not looked up,
                // here or at build time.
                ExpressionUtils.ValidateExpressionPathField(ApiKeyFile, "API Key File");
                break;
        }

        // ConfigFile has no case, so it needs no certificate field.
        switch(CertificateSelection)
        {
            case CertificateSelectionMode.Thumbprint:
                if (string.IsNullOrWhiteSpace(Thumbprint))
                {
                    throw new ValidationException("Thumbprint is required when Certificate Selection Mode is Thumbprint");
                }
            break;
            case CertificateSelectionMode.Subject:
                if (string.IsNullOrWhiteSpace(Subject))
                {
                    throw new ValidationException("Subject is required when Certificate Selection Mode is Subject");
                }
                break;
            case CertificateSelectionMode.Label:
                if (string.IsNullOrWhiteSpace(Label))
                {
                    throw new ValidationException("Label is required when Certificate Selection Mode is Label");
                }
                break;
        }

        // Validate enforces this; GetCommandLine merely omits --file-digest for None.
        if (FileDigestAlgorithm == SignotaurDigestAlgorithm.None)
        {
            throw new ValidationException("File Digest Algorithm is required");
        }

        // Same rule as in GetCommandLine, applied before expansion, so patterns that expand to
        // nothing pass here and are only caught at build time.
        if (FilePatterns == null || FilePatterns.Length == 0 || FilePatterns.All(string.IsNullOrWhiteSpace))
        {
            if (string.IsNullOrWhiteSpace(ListFile))
            {
                throw new ValidationException("Files or List File is required");
            }
        }

        if (!string.IsNullOrWhiteSpace(ListFile))
        {
            ExpressionUtils.ValidateExpressionPathField(ListFile, "List File");
        }

        // Only the required digest is checked here; whether the URL parses as an absolute URI is
        // left to GetCommandLine.
        if (!string.IsNullOrWhiteSpace(TimestampServerURL) && TimestampDigestAlgorithm == SignotaurDigestAlgorithm.None)
        {
            throw new ValidationException("Timestamp Digest Algorithm is required if Timestamp Server URL is provided");
        }

        return base.Validate(context);
    }

    #region Sensitive Information
    /// <summary>
    /// Restores the plaintext key from its encrypted copy into _apiKey; the ApiKey getter still
    /// returns only the mask.
    /// </summary>
    public override void SetProtectedProperties()
    {
        _apiKey = PrivateApiKey?.TryDecrypt();
    }

    /// <summary>
    /// Encrypts _apiKey into PrivateApiKey unless it is null, the mask or the marker. Skipping the
    /// mask matters: a key read through the ApiKey getter and written back arrives as "**********",
    /// and encrypting that would overwrite the real key.
    /// </summary>
    public override void UpdatePrivateProperties()
    {
        if (_apiKey != null && _apiKey != "**********" && _apiKey != "_ʘʘ_(Not Copied)_ʘʘ_")
        {
            PrivateApiKey = _apiKey.Encrypt();
        }
    }

    /// <summary>
    /// Hands out the ciphertext, not the plaintext, for "ApiKey" in any letter case; other property
    /// names go to the base class.
    /// </summary>
    public override bool GetEncryptedPropertyValue(string propertyName, out string value)
    {
        if (propertyName.Equals("ApiKey", StringComparison.OrdinalIgnoreCase))
        {
            value = PrivateApiKey;
            return true;
        }
        return base.GetEncryptedPropertyValue(propertyName, out value);
    }

    /// <summary>
    /// Writes a new key straight into PrivateApiKey in encrypted form and leaves _apiKey untouched.
    /// The marker is refused with false, and the stored key stays as it was.
    /// </summary>
    public override bool SetProtectedPropertyValue(string propertyName, string value)
    {
        if (propertyName.Equals("ApiKey", StringComparison.OrdinalIgnoreCase))
        {
            if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                return false;
            }
            PrivateApiKey = value.Encrypt();
            return true;
        }
        return base.SetProtectedPropertyValue(propertyName, value);
    }
    #endregion

    /// <summary>
    /// UpdatePrivateProperties runs first, so that a plaintext key placed in _apiKey when ApiKey
    /// was deserialized is encrypted before MigrateOldFieldTypes tests PrivateApiKey. A serialized
    /// mask is not encrypted, so the existing PrivateApiKey is kept.
    /// </summary>
    public override void OnDeserialized()
    {
        UpdatePrivateProperties();
        MigrateOldFieldTypes();
    }

    /// <summary>
    /// Adjusts stored settings so that the selected certificate mode and API key source each have
    /// the field they need.
    /// </summary>
    private void MigrateOldFieldTypes()
    {
        // An encrypted thumbprint without a plain one is decrypted into Thumbprint and then
        // cleared, so this step runs at most once per record.
        if (!string.IsNullOrWhiteSpace(PrivateThumbprint) && string.IsNullOrWhiteSpace(Thumbprint))
        {
            Thumbprint = PrivateThumbprint.TryDecrypt();
            PrivateThumbprint = null;
        }

        // If Thumbprint mode still has no thumbprint, the mode switches to the first filled field:
        // Subject, then Label, otherwise ConfigFile. Example: with both thumbprints empty, Subject
        // "CN=Example" and Label "test", the mode becomes Subject. This also applies when the
        // decryption above gave an empty result.
        if (CertificateSelection == CertificateSelectionMode.Thumbprint && string.IsNullOrWhiteSpace(Thumbprint) && string.IsNullOrWhiteSpace(PrivateThumbprint))
        {
            if (!string.IsNullOrWhiteSpace(Subject))
            {
                CertificateSelection = CertificateSelectionMode.Subject;
            }
            else if (!string.IsNullOrWhiteSpace(Label))
            {
                CertificateSelection = CertificateSelectionMode.Label;
            }
            else
            {
                CertificateSelection = CertificateSelectionMode.ConfigFile;
            }
        }

        // ApiKey reads as blank only when _apiKey is null, since the getter turns every other
        // value into the mask or returns the marker. If there is no encrypted key either, a File
        // path moves the source to File, and otherwise the source becomes Environment Variable.
        if (ApiKeySelection == ApiKeySource.Value && string.IsNullOrWhiteSpace(ApiKey) && string.IsNullOrWhiteSpace(PrivateApiKey))
        {
            if (!string.IsNullOrWhiteSpace(ApiKeyFile))
            {
                ApiKeySelection = ApiKeySource.File;
            }
            else
            {
                ApiKeySelection = ApiKeySource.EnvironmentVariable;
            }
        }
    }
}

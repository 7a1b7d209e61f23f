/*
 * Uploads the files matched by a set of patterns under a local folder to a remote server over FTP,
 * FTPS or SFTP as a build step, and checks the connection settings before a build. Settings are
 * serialised properties. Passwords are kept encrypted in the Private members, and the public
 * password properties show only a mask. Execute and Validate both create a FileTransferClient,
 * pass it through ConfigureClient, expand the host and credentials, connect and log in. Execute
 * then uploads, while Validate only checks that the remote folder exists. The certificate and
 * host-key callbacks read the contexts stored in fields during each call, and either log failures
 * or queue them for Validate's error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Security.Certificates;
using Message = Continua.Stepping.Common.Message;

namespace Continua.Modules.Builds.Actions.Deployment.FileTransfer
{
    /// <summary>
    /// A build action driven by its serialised settings. Initialise, Validate and Execute share the
    /// instance fields below, and the two context fields hold values only while Validate or Execute
    /// is running.
    /// </summary>
    [DataContract]
    [PlugIn(
        "Deployment",
        "File Transfer",
        IsPremium = true,
        DefaultInstanceName = "File Transfer [${Protocol}] [${Host}]",
        HelpUrlKey = "FileTransferDeploymentActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources",
        Keywords = "ftp,sftp"
        )]
    [PlugInGroupOrder("Proxy", 1)]
    [PlugInGroupOrder("Source", 2)]
    [PlugInGroupOrder("TLS/SSL", 3)]
    [PlugInGroupOrder("SSH", 4)]
    [PlugInGroupOrder("Options", 5)]
    public class FileTransferAction : BuildAction
    {
        #region Fields
        /// <summary>
        /// Guards every read and write of _eventErrors. The lock object is static, so all instances
        /// of the action share it.
        /// </summary>
        private static object _eventErrorsLock = new object();
        /// <summary>
        /// Plain-text backing value for Password, filled by the setter or by
        /// SetProtectedProperties. The getter hands it out only when it is null or equals the "(Not
        /// Copied)" marker.
        /// </summary>
        private string _password;
        private string _proxyPassword;
        /// <summary>
        /// Maps each uploaded local source path to its remote target path.
        /// ClientOnTransferProgressChanged fills it, and Execute counts it in the success message.
        /// </summary>
        private readonly Dictionary<string, string> _uploadedFiles;
        /// <summary>
        /// Errors raised by the certificate or host-key callbacks while no logging context is set.
        /// AppendEventErrors attaches them to Validate's exception messages, and only Initialise
        /// empties the list.
        /// </summary>
        private readonly List<string> _eventErrors;
        /// <summary>
        /// Set for the duration of Execute or Validate so the callbacks can expand the stored
        /// thumbprint and fingerprint; null otherwise.
        /// </summary>
        private IExpansionContext _expansionContext;
        /// <summary>
        /// Set only during Execute. While it is null, LogError queues messages in _eventErrors
        /// instead of sending them.
        /// </summary>
        private ILoggingContext _loggingContext;
        #endregion

        public FileTransferAction()
           : base()
        {
            _uploadedFiles = new Dictionary<string, string>();
            _loggingContext = null;
            _expansionContext = null;
            _eventErrors = new List<string>();
        }

        /// <summary>
        /// Clears the uploaded-file map and the queued callback errors, so a file count or error
        /// details from an earlier run do not carry into the next one.
        /// </summary>
        public override void Initialise()
        {
            _uploadedFiles.Clear();
            lock (_eventErrorsLock) {
                _eventErrors.Clear();
            }
        }

        #region Settings
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Transport Protocol", Order = 1, IsRequired = true, Type = PlugInPropertyType.Selection, Default = nameof(TransportProtocol.FTP), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public TransportProtocol Protocol { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "Host Address", Order = 2, Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, PlaceHolderText = "ftp.myserver.com")]
        public string Host { get; set; }

        /// <summary>
        /// The conditional default follows the protocol, matched by position in the two arrays: FTP
        /// 21, FTPS implicit 990, FTPS explicit 21, SFTP 22.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Port", Order = 3, Type = PlugInPropertyType.Numeric, IsRequired = true, Expandable = true, UseSmallInputBox = true, Default = "21")]
        [ConditionalDefaultRule("Protocol", PlugInRuleOperator.EqualTo, new[] { nameof(TransportProtocol.FTP), nameof(TransportProtocol.FTPSImplicit), nameof(TransportProtocol.FTPSExplicit), nameof(TransportProtocol.SFTP) },
            new[] { "21", "990", "21", "22" })]
        public int Port { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Username", Order = 4, Type = PlugInPropertyType.Text, Expandable = true, IsUserNameField = true, PlaceHolderText = "bob")]
        public string Username { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Password", Order = 5, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Expandable = true)]
        public string Password
        {
            get
            {
                // Null and the "(Not Copied)" marker pass through unchanged so callers can tell
                // them apart. Any other value, even an empty string, reads back as ten asterisks;
                // for example, a stored "secret" is shown as "**********".
                if (_password == null || _password == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return _password;
                }

                return "**********";
            }
            // Whatever is written here lands in _password, including the mask read back from the
            // getter. UpdatePrivateProperties ignores the mask and the marker, so neither replaces
            // the encrypted value.
            set { _password = value; }
        }

        /// <summary>
        /// Encrypted form of Password. Execute decrypts it for login, Validate prefers it over the
        /// plain field, and GetEncryptedPropertyValue hands it out as is.
        /// </summary>
        [DataMember(Order = 6)]
        [PrivateField]
        public string PrivatePassword { get; set; }
        
        [DataMember(Order = 7)]
        [PlugInProperty("Settings", "Remote Folder", Order = 7, Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = @"\production")]
        public string RemoteFolder { get; set; }

        [DataMember(Order = 8)]
        [PlugInProperty("Settings", "Passive", Order = 8, Type = PlugInPropertyType.Boolean)]
        public bool Passive { get; set; }
        #endregion

        #region Proxy
        [DataMember(Order = 9)]
        [PlugInProperty("Proxy", "Use proxy", Order = 9, Type = PlugInPropertyType.Boolean)]
        public bool UseProxy { get; set; }
        #endregion

        #region Source

        [DataMember(Order = 10)]
        [PlugInProperty("Files", "Source Folder", Order = 10, IsRequired = true, Expandable = true, Group = "Source", Description = "The directory to be copied.", PlaceHolderText = @"$Source.MyRepository$\copyFilesRootFolder")]
        public string SourceFolder { get; set; }

        /// <summary>
        /// Each entry is expanded before the local file set is built. Validate skips blank entries
        /// but needs at least one non-blank one.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Files", "File Names / Patterns", Order = 11, Type = PlugInPropertyType.Memo, MaxLength = 10240, Group = "Source", IsRequired = true, Expandable = true, Patternable = true, Size = 8, Default = "**", PlaceHolderText = "**")]
        public string[] FilePatterns { get; set; }

        #endregion
        #region Proxy

        [DataMember(Order = 20)]
        [PlugInProperty("Proxy", "Proxy Type", Order = 20, Group = "Proxy", Type = PlugInPropertyType.Selection, Default = nameof(FileTransferProxyType.HttpConnect), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public FileTransferProxyType ProxyType { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Proxy", "Hostname", Order = 21, Group = "Proxy", Type = PlugInPropertyType.Text, Default = "")]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public string ProxyHostName { get; set; }

        /// <summary>
        /// Marked expandable, but ConfigureClient assigns this integer to the proxy as is, without
        /// expansion.
        /// </summary>
        [DataMember(Order = 22)]
        [PlugInProperty("Proxy", "Port", Order = 22, Group = "Proxy", Type = PlugInPropertyType.Numeric, Expandable = true, Default = "21")]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public int ProxyPort { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Proxy", "Username", Order = 23, Group = "Proxy", Type = PlugInPropertyType.Text, IsUserNameField = true, Default = "")]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public string ProxyUserName { get; set; }

        [DataMember(Order = 24)]
        [PlugInProperty("Proxy", "Password", Order = 24, Group = "Proxy", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, Expandable = true)]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public string ProxyPassword
        {
            get {
                // Same masking as Password: null and the "(Not Copied)" marker are returned as is,
                // and anything else reads back as ten asterisks.
                if (_proxyPassword == null || _proxyPassword == "_ʘʘ_(Not Copied)_ʘʘ_") {
                    return _proxyPassword;
                }

                return "**********";
            }
            set { _proxyPassword = value; }
        }

        /// <summary>
        /// Encrypted form of ProxyPassword. ConfigureClient decrypts it when present and otherwise
        /// falls back to the plain backing field.
        /// </summary>
        [DataMember(Order = 25)]
        [PrivateField]
        public string PrivateProxyPassword { get; set; }

        [DataMember(Order = 26)]
        [PlugInProperty("Proxy", "Proxy Authentication Method", Order = 26, Group = "Proxy", Type = PlugInPropertyType.Selection, Default = nameof(ProxyAuthentication.Basic), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("UseProxy", PlugInRuleOperator.EqualTo, "True")]
        public ProxyAuthentication ProxyAuthenticationMethod { get; set; }
        #endregion

        #region TLS/SSL

        /// <summary>
        /// GetSslAllowedVersions ORs the selected versions into one flag set. Only the two FTPS
        /// protocols read this setting.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("TLS/SSL", "Secure Modes Allowed", Order = 30, Group = "TLS/SSL", Default = "TLS11,TLS12,TLS13", Type = PlugInPropertyType.MultipleSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.In, "FTPSImplicit,FTPSExplicit")]
        public TlsSsl[] TlsSslAllowed { get; set; }

        [DataMember(Order = 31)]
        [PlugInProperty("TLS/SSL", "Certificate Validation", Order = 31, Group = "TLS/SSL", Type = PlugInPropertyType.Selection, Default = nameof(CertificateVerifyingMode.UseWindowsInfrastructure), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.In, "FTPSImplicit,FTPSExplicit")]
        public CertificateVerifyingMode CertificateValidation { get; set; }

        /// <summary>
        /// Compared by exact, case-sensitive string equality with the server certificate's
        /// thumbprint after expansion. Letter case and any separators must therefore match the form
        /// the certificate reports.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty("TLS/SSL", "Thumbprint (SHA1 hash)", Order = 32, Group = "TLS/SSL", Type = PlugInPropertyType.Text, Default = "")]
        [VisibilityRule("CertificateValidation", PlugInRuleOperator.EqualTo, nameof(CertificateVerifyingMode.LocallyStoredThumbprint))]
        [VisibilityRule("Protocol", PlugInRuleOperator.In, "FTPSImplicit,FTPSExplicit")]
        public string CertificateThumbprint { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("TLS/SSL", "Allowed Cypher Suites", Order = 33, Group = "TLS/SSL", Type = PlugInPropertyType.Selection, Default = nameof(CypherSuites.All), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.In, "FTPSImplicit,FTPSExplicit")]
        public CypherSuites CertificateAllowedSuites { get; set; }

        /// <summary>
        /// When set, the command channel is switched to clear after the login step, in both Execute
        /// and Validate.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty("TLS/SSL", "Clear command channel", Order = 34, Group = "TLS/SSL", Type = PlugInPropertyType.Boolean, Default = "False", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.In, "FTPSImplicit,FTPSExplicit")]
        public bool ClearCommandChannel { get; set; }

        #endregion
        #region SSH

        /// <summary>
        /// Chooses how Client_FingerprintCheck answers the server's host key. Only SFTP connections
        /// read it.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("SSH", "Key Validation", Order = 40, Group = "SSH", Type = PlugInPropertyType.Selection, Default = nameof(KeyVerifyingMode.LocalyStoredFingerprint), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.EqualTo, nameof(TransportProtocol.SFTP))]
        public KeyVerifyingMode KeyVerifying { get; set; }

        [DataMember(Order = 41)]
        [PlugInProperty("SSH", "Key Algorithm", Order = 41, Group = "SSH", Type = PlugInPropertyType.Selection, Default = nameof(KeyAlgorithmMode.Rsa), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.EqualTo, nameof(TransportProtocol.SFTP))]
        [VisibilityRule("KeyVerifying", PlugInRuleOperator.EqualTo, nameof(KeyVerifyingMode.LocalyStoredFingerprint))]
        public KeyAlgorithmMode KeyAlgorithm { get; set; }

        /// <summary>
        /// Selects the text form of the server fingerprint that Client_FingerprintCheck compares
        /// with FingerprintHash.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty("SSH", "Hash Algorithm", Order = 42, Group = "SSH", Type = PlugInPropertyType.Selection, Default = nameof(SFTPSignatureHashAlgorithm.MD5), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Protocol", PlugInRuleOperator.EqualTo, nameof(TransportProtocol.SFTP))]
        [VisibilityRule("KeyVerifying", PlugInRuleOperator.EqualTo, nameof(KeyVerifyingMode.LocalyStoredFingerprint))]
        public SFTPSignatureHashAlgorithm HashAlgorithm { get; set; }

        [DataMember(Order = 43)]
        [PlugInProperty("SSH", "Hash Value", Order = 43, Group = "SSH", Type = PlugInPropertyType.Text, Default = "")]
        [VisibilityRule("Protocol", PlugInRuleOperator.EqualTo, nameof(TransportProtocol.SFTP))]
        [VisibilityRule("KeyVerifying", PlugInRuleOperator.EqualTo, nameof(KeyVerifyingMode.LocalyStoredFingerprint))]
        public string FingerprintHash { get; set; }

        #endregion
        #region Options

        [DataMember(Order = 101)]
        [PlugInProperty("Options", "Log the list of files transferred", Order = 101, Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool LogCopiedFiles { get; set; }

        /// <summary>
        /// GetLogger maps this to the client's log writer level. Only Execute attaches a writer;
        /// Validate's client has none.
        /// </summary>
        [DataMember(Order = 100)]
        [PlugInProperty("Options", "Logging Level", Order = 100, Group = "Options", Type = PlugInPropertyType.Selection, Default = nameof(FileTransferLoggingLevel.Info), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public FileTransferLoggingLevel LoggingLevel { get; set; }

        [DataMember(Order = 101)]
        [PlugInProperty("Options", "Action When a File Exists", Order = 101, Group = "Options", Type = PlugInPropertyType.Selection, Default = nameof(FileTransferActionOnExistingFiles.OverwriteAll), ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public FileTransferActionOnExistingFiles ExistingFilesAction { get; set; }

        #endregion

        #region Private helpers

        /// <summary>
        /// Maps the Protocol setting to the library transfer mode that Connect uses. A value
        /// outside the four known members throws ArgumentOutOfRangeException.
        /// </summary>
        private FileTransferMode GetTransportProtocol()
        {
            switch (Protocol) {
                case TransportProtocol.FTP:
                    return FileTransferMode.Ftp; 
                case TransportProtocol.FTPSImplicit:
                    return FileTransferMode.FtpSslImplicit;
                case TransportProtocol.FTPSExplicit:
                    return FileTransferMode.FtpSslExplicit;
                case TransportProtocol.SFTP:
                    return FileTransferMode.Sftp;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Maps the cipher suite setting one-to-one onto the library's suite flags. An unknown
        /// value throws ArgumentOutOfRangeException while the FTPS client is being configured.
        /// </summary>
        private TlsCipherSuite GetTlsCipherSuites()
        {
            switch (CertificateAllowedSuites) {
                case CypherSuites.None:
                    return TlsCipherSuite.None;
                case CypherSuites.Anonymous:
                    return TlsCipherSuite.Anonymous;
                case CypherSuites.Secure:
                    return TlsCipherSuite.Secure;
                case CypherSuites.All:
                    return TlsCipherSuite.All;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds a flag set with one bit per selected entry. The default selection TLS11, TLS12,
        /// TLS13 gives TLS11 | TLS12 | TLS13, and an empty selection gives None. Repeated entries
        /// change nothing, because OR-ing the same bit twice has no further effect.
        /// </summary>
        private TlsVersion GetSslAllowedVersions()
        {
            TlsVersion version = TlsVersion.None;
            if (TlsSslAllowed.Contains(TlsSsl.SSL30)) {
                //Allows use of SSL3 connections
                version |= TlsVersion.SSL30; 
            }

            if (TlsSslAllowed.Contains(TlsSsl.TLS10)) {
                //Allows use of TLS 1.0 connections
                version |= TlsVersion.TLS10; 
            }

            if (TlsSslAllowed.Contains(TlsSsl.TLS11)) {
                //Allows use of TLS 1.1 connections
                version |= TlsVersion.TLS11; 
            }

            if (TlsSslAllowed.Contains(TlsSsl.TLS12)) {
                //Allows use of TLS 1.2 connections
                version |= TlsVersion.TLS12; 
            }

            if (TlsSslAllowed.Contains(TlsSsl.TLS13)) {
                //Allows use of TLS 1.3 connections
                version |= TlsVersion.TLS13; 
            }

            return version;
        }

        /// <summary>
        /// Only RSA and DSS are mapped. Any other KeyAlgorithm value throws
        /// ArgumentOutOfRangeException when ConfigureClient sets up an SFTP client.
        /// </summary>
        private SshHostKeyAlgorithm GetPreferredHostKeyAlgorithm()
        {
            switch (KeyAlgorithm) {
                case KeyAlgorithmMode.Rsa:
                    return SshHostKeyAlgorithm.RSA;
                case KeyAlgorithmMode.Dss:
                    return SshHostKeyAlgorithm.DSS;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion
        #region Transfer behaviour

        /// <summary>
        /// Configures the client to with more specific settings and event hooks
        /// </summary>
        /// <param name="client"></param>
        /// <param name="context"></param>
        /// <param name="transferMode"></param>
        /// <returns>True if any properties were expanded</returns>
        private bool ConfigureClient(FileTransferClient client, IExpansionContext context, FileTransferMode transferMode)
        {
            // Becomes true when expanding the proxy host, username or password changes its text.
            // Validate uses the result to add its note about build-time values; Execute does not
            // use it.
            bool wasExpanded = false; //we only care about expanded properties associated with the remote connection

            //track transfer progress
            client.TransferProgressChanged += ClientOnTransferProgressChanged;

            // Security callbacks are attached per mode, and the callers' finally blocks detach
            // them using the same mode test. Plain FTP gets neither callback.
            switch (transferMode)
            {
                case (FileTransferMode.FtpSslImplicit):
                case (FileTransferMode.FtpSslExplicit):
                    client.ValidatingCertificate += Client_ValidatingCertificate;
                    client.Settings.SslAllowedSuites = GetTlsCipherSuites();
                    client.Settings.SslAllowedVersions = GetSslAllowedVersions();
                    break;
                case (FileTransferMode.Sftp):
                    client.FingerprintCheck += Client_FingerprintCheck;
                    client.Settings.SshParameters.PreferredHostKeyAlgorithm = GetPreferredHostKeyAlgorithm();
                    break;
            }

            //passive mode
            client.FtpPassiveMode = Passive; 

            //text or binary?
            client.TransferType = TransferType.Binary; //don't use Auto, as it complicates transfer file integrity 

            // Proxy settings are applied only when UseProxy is set. A blank host, before or after
            // expansion, stops with a ValidationException before any connection attempt.
            if (UseProxy)
            {
                //check for nulls and empty strings
                if (string.IsNullOrWhiteSpace(ProxyHostName)) {
                    throw new ValidationException("Use proxy has been specified, but the Proxy Hostname has not been provided");
                }
                
                string expandedProxyHostName = context.ExpandSafeString(ProxyHostName, "Proxy Host");

                if (expandedProxyHostName != ProxyHostName) {
                    wasExpanded = true;
                }

                if (string.IsNullOrWhiteSpace(expandedProxyHostName)) {
                    throw new ValidationException($"The Proxy Hostname '{ProxyHostName}' expands to an empty string");
                }

                client.Proxy.Host = expandedProxyHostName;

                var expandedProxyUserName = context.ExpandSafeString(ProxyUserName, "Proxy Username");

                if (expandedProxyUserName != ProxyUserName) {
                    wasExpanded = true;
                }
                client.Proxy.UserName = expandedProxyUserName;

                // The cast maps by numeric value, so each FileTransferProxyType member must share
                // its number with the matching library ProxyType member.
                client.Proxy.ProxyType = (Rebex.Net.ProxyType)ProxyType;
                client.Proxy.AuthenticationMethod = ProxyAuthenticationMethod;
                client.Proxy.Port = ProxyPort;

                // The decrypted stored value is used when present. Otherwise the plain backing
                // field is used, which covers settings whose password has not been encrypted yet.
                var proxyPassword = PrivateProxyPassword == null ? _proxyPassword : PrivateProxyPassword.Decrypt(); 
                var expandedProxyPassword = context.ExpandSafeString(proxyPassword, "Proxy Password");

                if (expandedProxyPassword != proxyPassword) {
                    wasExpanded = true;
                }

                client.Proxy.Password = expandedProxyPassword;
            }

            return wasExpanded;
        }


        /// <summary>
        /// Runs the upload. Any failure from the connect step onward is logged as an error and the
        /// method returns false instead of throwing. The contexts stored here are what the
        /// certificate and fingerprint callbacks use during Connect and the upload.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            _loggingContext = context;
            _expansionContext = context;
            // The outer finally clears both contexts, so later callbacks outside a run find no
            // logging context and queue their errors instead.
            try {
                #region Local variables 
                var fileTransferMode = GetTransportProtocol();

                var logger = GetLogger(context);
                //Need to create a new client for each step execution as its IDisposable
                var client = new FileTransferClient() {
                    LogWriter = logger, 
                }; 
                #endregion

                // The expansion flag is not needed here, because the note about build-time values
                // is only added to validation messages.
                ConfigureClient(client, context, fileTransferMode);

                try {
                    #region Connect to the remote file server

                    var expandedHost = context.ExpandSafeString(Host, "Host");

                    context.SendLogMessage(new Message(MessageStatusType.Information, $"&rarr; Connecting to {fileTransferMode} host '{expandedHost}' on port {Port}", true));
                    client.Connect(expandedHost, Port, fileTransferMode);

                    #endregion
                    #region Authenticate
                    // Login is skipped when Connect already left the client authenticated. Unlike
                    // Validate, the expanded username is passed without any fallback to anonymous.
                    if (!client.IsAuthenticated) {
                        var expandedUserName = context.ExpandSafeString(Username, "Username");

                        var expandedPassword = context.ExpandSafeString(PrivatePassword.Decrypt(), "Password");

                        context.SendLogMessage(new Message(MessageStatusType.Information, $"&rarr; Logging in with username {expandedUserName}", true));

                        client.Login(expandedUserName, expandedPassword);
                    }

                    if (ClearCommandChannel) {
                        client.Settings.ClearCommandChannel();
                    }
                    #endregion
                    #region Compile file transfer
                    var expandedSourceFolder = context.ExpandSafeString(SourceFolder, "Source Folder");

                    //expand the file name patterns in case they contain expandable symbols e.g. 'MyApplication-$G.GitBranch$.$B.Major$-${BranchBuildNumber}.exe'
                    var filePatterns = context.ExpandSafeStrings(FilePatterns, "File Names / Patterns");

                    // The file set receives the expanded folder and patterns plus the
                    // LogCopiedFiles flag. Its FileMatcher is read again after the upload to log
                    // the transferred files.
                    var localFileSet = new ContinuaRebexFileSet(expandedSourceFolder, LogCopiedFiles, filePatterns);

                    var expandedRemoteFolder = context.ExpandSafeString(RemoteFolder, "Remote Folder");

                    // The cast maps by numeric value onto the library's ActionOnExistingFiles, so
                    // both enums must keep matching numbers.
                    var existingFilesAction = (ActionOnExistingFiles)ExistingFilesAction;

                    context.SendLogMessage(new Message(MessageStatusType.Information, $"&rarr; Transferring from source folder '{expandedSourceFolder}' to remote folder '{expandedRemoteFolder}'", true));
                    context.SendLogMessage(new Message(MessageStatusType.Information, $"&rarr; When an existing remote file is found: {EnumUtils.GetDescription(ExistingFilesAction).ToLower()}", true));

                    //Kick off the asynchronous file transfer
                    Task.Run(() => client.UploadAsync(localFileSet, expandedRemoteFolder, TransferMethod.Copy, existingFilesAction, null))
                        .Wait(context.CancellationToken); //Need to wait for cancellation
                    #endregion

                    // Reached only after the upload task has finished. Wait rethrows upload
                    // failures wrapped in an AggregateException, and throws
                    // OperationCanceledException when the build is cancelled; the catch below
                    // handles both.
                    if (LogCopiedFiles) {
                        PatternMatchedFilesLogger.LogFiles(filePatterns, localFileSet.FileMatcher, context, _uploadedFiles, null, "Transferred ");
                    }
                }
                catch (Exception exception) {
                    //Handle all file transfer exceptions here and provide user friendly messages
                    var exceptionString = GetExceptionMessage(exception);

                    // Cancellation and every other failure end here as one error message and a
                    // false result, so the success message below is not sent.
                    context.SendLogMessage(new Message(MessageStatusType.Error, exceptionString, true));
                    return false;
                }
                finally {
                    // Detaches the handlers that ConfigureClient attached for this mode, then
                    // disposes the client, whether the upload succeeded or failed.
                    if (fileTransferMode == FileTransferMode.FtpSslImplicit || fileTransferMode == FileTransferMode.FtpSslExplicit) {
                        client.ValidatingCertificate -= Client_ValidatingCertificate;
                    }
                    if (fileTransferMode == FileTransferMode.Sftp) {
                        client.FingerprintCheck -= Client_FingerprintCheck;
                    }
                    client.Dispose();
                }
                // The count comes from _uploadedFiles, so it includes only files that reached the
                // FileTransferred state during an upload; directories are not counted.
                context.SendLogMessage(new Message(MessageStatusType.Success, $"&rarr; File transfer action completed successfully. {_uploadedFiles.Values.Count} files uploaded!", true));
            }
            finally {
                _loggingContext = null;
                _expansionContext = null;
            }

            return true;
        }

        /// <summary>
        /// Records one entry per completed file upload. Progress events for other actions, for
        /// intermediate states or for directories return early without recording anything.
        /// </summary>
        private void ClientOnTransferProgressChanged(object sender, TransferProgressChangedEventArgs args)
        {
            if (args.Action != TransferAction.Uploading) {
                return;
            }

            if (args.TransferState != TransferProgressState.FileTransferred) {
                return;
            }

            if (!args.SourceItem.IsFile) {
                return;
            }

            //we need to track the source item against the target item
            _uploadedFiles.Add(args.SourceItem.Path, args.TargetPath);
        }

        /// <summary>
        /// Builds the text that Execute logs and Validate wraps. An AggregateException is
        /// flattened, and its inner exceptions are converted by the same rules and joined back to
        /// back with no separator. A NetworkSessionException gives its own message. Anything else
        /// is prefixed with its full type name. For example, an AggregateException wrapping a
        /// NetworkSessionException with the message "Timeout" yields just "Timeout".
        /// </summary>
        private string GetExceptionMessage(Exception exception)
        {
            //Using the exception name we can start to handle the known/common exception types (according to rebex)
            switch (exception)
            {
                case AggregateException aggregateException:

                    string exceptionMessage = string.Empty;
                    foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
                    {
                        exceptionMessage += GetExceptionMessage(innerException);
                    }

                    return exceptionMessage;
                case NetworkSessionException _:
                    return exception.Message;
            }

            //this is just an unhandled exception. Include the type of the exception, so we can log full types for the exceptions we don't handle now
            return "Unhandled file transfer exception of type '" + exception.GetType().FullName + "'. Message: " + exception.Message;
        }
        #endregion
        #region Logger 

        /// <summary>
        /// Creates a new writer bound to the given context and maps LoggingLevel one-to-one onto
        /// it. An unknown level throws ArgumentOutOfRangeException before Execute creates the
        /// client.
        /// </summary>
        private ContinuaLogWriter GetLogger(ILoggingContext context)
        {
            var continuaLogWriter = new ContinuaLogWriter(context);

            switch (LoggingLevel) {
                case FileTransferLoggingLevel.Verbose:
                    continuaLogWriter.Level = LogLevel.Verbose; 
                    break;
                case FileTransferLoggingLevel.Debug:
                    continuaLogWriter.Level = LogLevel.Debug;
                    break;
                case FileTransferLoggingLevel.Info:
                    continuaLogWriter.Level = LogLevel.Info;
                    break;
                case FileTransferLoggingLevel.Error:
                    continuaLogWriter.Level = LogLevel.Error;
                    break;
                case FileTransferLoggingLevel.Off:
                    continuaLogWriter.Level = LogLevel.Off;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return continuaLogWriter;
        }
        #endregion
        #region SFTP Security handling

        /// <summary>
        /// Decides whether the SFTP host key is accepted by setting e.Accept. In stored-fingerprint
        /// mode, SHA256 uses the parameterless ToString and every other algorithm is passed to
        /// ToString. The result is compared by exact string equality with the expanded
        /// FingerprintHash. Outside Execute or Validate the expansion context is null, so there is
        /// no expected value to match.
        /// </summary>
        private void Client_FingerprintCheck(object sender, SshFingerprintEventArgs e)
        {
            switch (KeyVerifying) {
                case KeyVerifyingMode.AcceptAnyKey:
                    e.Accept = true;
                    break;
                case KeyVerifyingMode.LocalyStoredFingerprint:
                    //We need to compare the fingerprint with the locally stored information
                    var fingerprint = HashAlgorithm == SFTPSignatureHashAlgorithm.SHA256
                        ? e.Fingerprint.ToString()
                        : e.Fingerprint.ToString(HashAlgorithm);

                    // Expanded on every callback so the stored value can contain variables. The
                    // null-conditional call yields null when no context is set.
                    var expandedFingerprintHash = _expansionContext?.ExpandSafeString(FingerprintHash, "Fingerprint Hash");

                    if (fingerprint == expandedFingerprintHash) {
                        e.Accept = true;
                        return;
                    }

                    //fail to validate locally stored fingerprint
                    var eventMessage = string.IsNullOrWhiteSpace(FingerprintHash)
                        ? $"Server key [{fingerprint}] is not known yet."
                        : $"Stored fingerprint [{expandedFingerprintHash}] does not match the server key fingerprint [{fingerprint}].";

                    // The wording depends on the raw FingerprintHash: an empty setting reports the
                    // key as not known yet, otherwise both the stored and the server fingerprints
                    // appear in the message.
                    LogError(eventMessage);
                    e.Accept = false;
                    break;
                case KeyVerifyingMode.RejectKey:
                    LogError("Action set to outright reject fingerprints.");
                    e.Accept = false;
                    break;

                default:
                    // A KeyVerifying value outside the three handled members throws from inside
                    // the callback.
                    throw new InvalidOperationException($"Unsupported {nameof(KeyVerifyingMode)} '{KeyVerifying}'.");
            }
        }

        /// <summary>
        /// During Execute the message goes straight to the build log. When no logging context is
        /// set, as in Validate, it is queued under the lock, and AppendEventErrors attaches it to
        /// the next validation failure.
        /// </summary>
        private void LogError(string resolveMessage)
        {
            if (_loggingContext == null) {
                lock (_eventErrorsLock) {
                    _eventErrors.Add(resolveMessage);
                }
            }
            else {
                _loggingContext.SendLogMessage(new Message(MessageStatusType.Error, resolveMessage, true));
            }
        }
        #endregion
        #region TLS/SSL Security handling

        /// <summary>
        /// Accepts or rejects the FTPS server certificate by calling e.Accept or e.Reject. Every
        /// path that does not return early logs its message through LogError and then rejects.
        /// rejectType stays Other except after a chain-validation failure, where GetRejectReason
        /// chooses a more specific reason.
        /// </summary>
        private void Client_ValidatingCertificate(object sender, SslCertificateValidationEventArgs e)
        {
            TlsCertificateAcceptance rejectType = TlsCertificateAcceptance.Other;

            string errorMessage;
            switch (CertificateValidation)
            {
                case CertificateVerifyingMode.AcceptAnyCertificate:
                    e.Accept();
                    return;
                case CertificateVerifyingMode.LocallyStoredThumbprint:
                    //We need to compare the certificate thumbprint with the locally stored information
                    var expandedCertificateThumbprint = _expansionContext?.ExpandSafeString(CertificateThumbprint, "CertificateThumbprint");

                    // Exact, case-sensitive comparison with the certificate's thumbprint. With no
                    // expansion context, the expected value is null.
                    if (expandedCertificateThumbprint == e.Certificate.Thumbprint) {
                        e.Accept();
                        return;
                    }

                    //fail to validate locally stored certificate thumbprint
                    errorMessage = !string.IsNullOrEmpty(expandedCertificateThumbprint)
                        ? "Certificate thumbprint does not match the stored thumbprint."
                        : "Certificate thumbprint is not known yet.";

                    break;
                case CertificateVerifyingMode.UseWindowsInfrastructure:
                    //Validates against window's the cert chain
                    ValidationResult r = e.CertificateChain.Validate(e.ServerName, ValidationOptions.None);

                    if (r.Valid) {
                        e.Accept();
                        return;
                    }

                    // On failure, each status flag set in the result becomes one line of the
                    // logged message, and the reject reason comes from the same result.
                    errorMessage = GetValidationResultDescription(r);
                    rejectType = GetRejectReason(r);

                    break;
                case CertificateVerifyingMode.RejectCertificate:
                    errorMessage = "Action set to outright reject certificates.";
                    break;

                default:
                    // A CertificateValidation value outside the four handled members throws from
                    // inside the callback.
                    throw new InvalidOperationException($"Unsupported VerifyingMode '{CertificateValidation}'.");
            }
            
            LogError(errorMessage);
            
            // The message is logged before rejecting, so when Connect fails in Validate the queued
            // text is already there for AppendEventErrors.
            e.Reject(rejectType);
        }

        /// <summary>
        /// Walks every ValidationStatus member in enum value order and adds one CRLF-terminated
        /// line for each flag set in the result. Known flags get a readable sentence and any other
        /// flag its enum name. For example, TimeNotValid plus CnNotMatch gives the expiry line and
        /// the hostname line. UnknownError prints NativeErrorCode in lower-case hex, so 255 becomes
        /// ff.
        /// </summary>
        private static string GetValidationResultDescription(ValidationResult result)
        {
            var message = new StringBuilder();

            ValidationStatus status = result.Status;
            foreach (var x in (ValidationStatus[])Enum.GetValues(typeof(ValidationStatus))) {
                // only verification errors are interesting
                if (!status.HasFlag(x)) {
                    continue;
                }

                string resolveMessage;

                switch (x)
                {
                    case ValidationStatus.TimeNotValid:
                        resolveMessage = "Server certificate has expired or is not valid yet.";
                        break;
                    case ValidationStatus.Revoked:
                        resolveMessage = "Server certificate has been revoked.";
                        break;
                    case ValidationStatus.RootNotTrusted:
                        resolveMessage = "Server certificate was issued by an untrusted authority.";
                        break;
                    case ValidationStatus.IncompleteChain:
                        resolveMessage = "Server certificate does not chain up to a trusted root authority.";
                        break;
                    case ValidationStatus.Malformed:
                        resolveMessage = "Server certificate is malformed.";
                        break;
                    case ValidationStatus.CnNotMatch:
                        resolveMessage = "Server hostname does not match the certificate.";
                        break;
                    case ValidationStatus.UnknownError:
                        resolveMessage = $"Error {result.NativeErrorCode:x} encountered while validating server's certificate.";
                        break;
                    default:
                        resolveMessage = x.ToString();
                        break;
                }

                message.Append(resolveMessage + "\r\n");
            }

            return message.ToString();
        }

        /// <summary>
        /// Checks the flags in a fixed order and returns at the first match, so a certificate that
        /// is both expired and revoked reports Expired. RootNotTrusted and IncompleteChain both map
        /// to UnknownAuthority. A result with none of the listed flags, such as only CnNotMatch,
        /// falls through to Bad.
        /// </summary>
        private TlsCertificateAcceptance GetRejectReason(ValidationResult result)
        {
            //list of rejection errors we can map to the why the connection was rejected
            if (result.Status.HasFlag(ValidationStatus.TimeNotValid)) {
                return TlsCertificateAcceptance.Expired;//need to be explicit here, wo we don't hit the default
            }

            if (result.Status.HasFlag(ValidationStatus.Revoked)) {
                return TlsCertificateAcceptance.Revoked;//need to be explicit here, wo we don't hit the default
            }

            if (result.Status.HasFlag(ValidationStatus.RootNotTrusted) || result.Status.HasFlag(ValidationStatus.IncompleteChain)) {
                return TlsCertificateAcceptance.UnknownAuthority;//need to be explicit here, wo we don't hit the default
            }

            if (result.Status.HasFlag(ValidationStatus.Malformed) || result.Status.HasFlag(ValidationStatus.UnknownError)) {
                return TlsCertificateAcceptance.Other;//need to be explicit here, wo we don't hit the default
            }
            //default - this is almost certainly not the right default to use
            return TlsCertificateAcceptance.Bad;

        }

        /// <summary>
        /// Fills the plain backing fields from the encrypted values, so the getters show the mask
        /// rather than null. A null encrypted value leaves its field null.
        /// </summary>
        public override void SetProtectedProperties()
        {
            _password = PrivatePassword?.TryDecrypt();

            _proxyPassword = PrivateProxyPassword?.TryDecrypt();
        }

        /// <summary>
        /// Encrypts a backing value into its private counterpart only when it holds real text.
        /// Null, the ten-asterisk mask and the "(Not Copied)" marker are skipped. For example,
        /// _password "secret" is encrypted into PrivatePassword, while _password "**********"
        /// leaves PrivatePassword as it was.
        /// </summary>
        public override void UpdatePrivateProperties()
        {
            if (_password != null && _password != "**********" && _password != "_ʘʘ_(Not Copied)_ʘʘ_") {
                PrivatePassword = _password.Encrypt();
            }
            if (_proxyPassword != null && _proxyPassword != "**********" && _proxyPassword != "_ʘʘ_(Not Copied)_ʘʘ_") {
                PrivateProxyPassword = _proxyPassword.Encrypt();
            }
        }

        /// <summary>
        /// Matches the property name case-insensitively and returns the encrypted form, not the
        /// plain text. Other names go to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivatePassword;
                return true;
            }
            if (propertyName.Equals(nameof(ProxyPassword), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateProxyPassword;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts the incoming value straight into the private property. The "(Not Copied)"
        /// marker returns false and leaves the stored encrypted value untouched.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }
                PrivatePassword = value.Encrypt();
                return true;
            }
            if (propertyName.Equals(nameof(ProxyPassword), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }
                PrivateProxyPassword = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Serialised Password data is the getter's output, usually the mask or null, and
        /// UpdatePrivateProperties skips both. Only a plain value in the data gets encrypted into
        /// PrivatePassword.
        /// </summary>
        public override void OnDeserialized()
        {
            UpdatePrivateProperties();
        }

        #endregion

        public override bool RequiresLicense()
        {
            return true;
        }

        #region Validation

        /// <summary>
        /// Checks the settings locally, then tries them against the live server: it connects, logs
        /// in and, when a remote folder is given, checks that the folder exists. Each failure
        /// surfaces as a ValidationException. Its message carries any errors queued by the
        /// callbacks and, when a variable changed a connection value, a note that values may differ
        /// during a build.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            #region Null/empty validation checks
            if (string.IsNullOrWhiteSpace(SourceFolder))
            {
                throw new ValidationException("Source Folder is required");
            }
            //we need at least one file pattern
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("File Names / Patterns is required");
            }

            // The remote folder is optional, so its path expression is checked only when one is
            // given; the source folder is always checked.
            if (!string.IsNullOrWhiteSpace(RemoteFolder)) {
                ExpressionUtils.ValidateExpressionPathField(RemoteFolder, "Remote Folder", false, true);
            }

            ExpressionUtils.ValidateExpressionPathField(SourceFolder, "Source Folder", false, true);

            //Validate the file matching patterns
            foreach (var filePattern in FilePatterns) {
                if (string.IsNullOrWhiteSpace(filePattern)) {
                    continue;
                }
                
                ExpressionUtils.ValidateExpressionPathField(filePattern, "File Names / Patterns", true, true);
            }
            #endregion

            // Only the expansion context is set here. The logging context stays null, so callback
            // errors are queued for AppendEventErrors instead of being logged.
            _expansionContext = context;
            try { 
                var fileTransferMode = GetTransportProtocol();
                // Created without a log writer, unlike the client in Execute.
                var client = new FileTransferClient();

                var wasExpanded = ConfigureClient(client, context, fileTransferMode);

                try {
                    #region Validate connection to remote server

                    var expandedHost = context.ExpandSafeString(Host, "Host");

                    if (expandedHost != Host) {
                        wasExpanded = true;
                    }

                    try {
                        client.Connect(expandedHost, Port, fileTransferMode);
                    }
                    catch (Exception exception) {
                        var message = $"An error occurred while connecting to the host '{expandedHost}' on port {Port}: {exception.Message}";

                        message = AppendEventErrors(message);

                        if (wasExpanded) {
                            message += ". Note that expanded variables may have different values during a build.";
                        }

                        throw new ValidationException(message);
                    }

                    if (!client.IsAuthenticated) {
                        var expandedUserName = context.ExpandSafeString(Username, "Username");

                        if (expandedUserName != Username) {
                            wasExpanded = true;
                        }

                        // Validation falls back to the username anonymous when the expanded
                        // username is blank.
                        if (string.IsNullOrWhiteSpace(expandedUserName)) {
                            expandedUserName = "anonymous";
                        }

                        // Uses the decrypted stored password first and the plain field otherwise.
                        // The null check below keeps a missing password from counting as an
                        // expanded value.
                        var password = PrivatePassword == null ? _password : PrivatePassword.Decrypt();

                        var expandedPassword = context.ExpandSafeString(password, "Password");

                        if (password != null && expandedPassword != password) {
                            wasExpanded = true;
                        }

                        try {
                            client.Login(expandedUserName, expandedPassword);
                        }
                        catch (Exception exception) {
                            var message = $"An error occurred while logging into the host '{expandedHost}:{Port}' with username '{expandedUserName}': {exception.Message}";

                            message = AppendEventErrors(message);

                            if (wasExpanded) {
                                message += ". Note that expanded variables may have different values during a build.";
                            }

                            throw new ValidationException(message);
                        }
                    }

                    if (ClearCommandChannel) {
                        client.Settings.ClearCommandChannel();
                    }
                    #endregion

                    // An empty expanded remote folder skips the existence check below.
                    var expandedRemoteFolder = context.ExpandSafeString(RemoteFolder, "Remote Folder");

                    if (expandedRemoteFolder != RemoteFolder) {
                        wasExpanded = true;
                    }

                    //Validate the remote folder exists - we need it on the remote host
                    if (!string.IsNullOrWhiteSpace(expandedRemoteFolder) && !client.DirectoryExists(expandedRemoteFolder)) {
                        var message = $"The remote folder {expandedRemoteFolder} does not exist on the host '{expandedHost}:{Port}'";

                        message = AppendEventErrors(message);

                        if (wasExpanded)
                        {
                            message += ". Note that expanded variables may have different values during a build.";
                        }

                        throw new ValidationException(message);
                    }
                }
                catch (Exception exception) {
                    //Handle all file transfer exceptions here and provide user friendly messages

                    if (exception is ValidationException) {
                        // Validation errors raised above already carry the details and the note,
                        // so they are rethrown unchanged rather than wrapped a second time.
                        throw;
                    }

                    var exceptionString = GetExceptionMessage(exception);

                    exceptionString = AppendEventErrors(exceptionString);

                    if (wasExpanded) {
                        exceptionString += ". Note that expanded variables may have different values during a build.";
                    }
                    throw new ValidationException(exceptionString);
                }
                finally {
                    if (fileTransferMode == FileTransferMode.FtpSslImplicit || fileTransferMode == FileTransferMode.FtpSslExplicit) {
                        client.ValidatingCertificate -= Client_ValidatingCertificate;
                    }

                    if (fileTransferMode == FileTransferMode.Sftp) {
                        client.FingerprintCheck -= Client_FingerprintCheck;
                    }
                    client.Dispose();
                }
            }
            finally {
                _expansionContext = null;
            }
            // Reached only when every check above has passed; the base class then applies its own
            // validation.
            return base.Validate(context);
        }

        /// <summary>
        /// Appends the queued callback errors after " Details: ", joined by ". ". For example,
        /// "Connect failed" with queued errors a and b becomes "Connect failed Details: a. b". With
        /// nothing queued, the message is returned unchanged, and the queue is never emptied here.
        /// </summary>
        private string AppendEventErrors(string message)
        {
            lock (_eventErrorsLock) {
                if (_eventErrors.Count > 0) {
                    message += " Details: " + string.Join(". ", _eventErrors);
                }
            }

            return message;
        }

        #endregion
    }
}

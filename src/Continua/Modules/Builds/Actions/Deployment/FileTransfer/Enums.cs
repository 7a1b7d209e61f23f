using System.ComponentModel;

namespace Continua.Modules.Builds.Actions.Deployment.FileTransfer
{
	/// <summary>
	/// Certificate verification mode
	/// </summary>
	public enum CertificateVerifyingMode
	{
		/// <summary>
		/// We accept any certificate including expird, broken, self-signed and without a certificate at all
		/// </summary>
		AcceptAnyCertificate,

		/// <summary>
		/// We accept any certificate served by the appropriate handlers defined by the system running the SFTP.Net (windows, linux)
		/// </summary>
		[Description("Use Windows infrastructure")]
		UseWindowsInfrastructure,
		/// <summary>
		/// The thumbprint of the certificate must match the value provided by a developer. In this case, we take thumbprint from the locally stored collection in LocalyStoredThumbprint.
		/// </summary>
		LocallyStoredThumbprint,

		/// <summary>
		/// No certificate can be served
		/// </summary>
		RejectCertificate
	}

	/// <summary>
	/// Cypher suites
	/// </summary>
	public enum CypherSuites
	{
		/// <summary>
		/// None
		/// </summary>
		None,
		/// <summary>
		/// Anonymous
		/// </summary>
		Anonymous,
		/// <summary>
		/// No Anonymous, no RC4, and no CBC — What you want in most cases.
		/// </summary>
		Secure,
		/// <summary>
		/// All
		/// </summary>
		All
	}

	/// <summary>
	/// File Transfer Logging Level
	/// </summary>
	public enum FileTransferLoggingLevel
	{
		/// <summary>
		/// Verbose
		/// </summary>
		Verbose,
		/// <summary>
		/// Debug
		/// </summary>
		Debug,
		/// <summary>
		/// Info
		/// </summary>
		Info,
		/// <summary>
		/// Error
		/// </summary>
		Error,
		/// <summary>
		/// Off
		/// </summary>
		Off
	}

	/// <summary>
	/// File transfer proxy type
	/// </summary>
	public enum FileTransferProxyType
	{
		/// <summary>
		/// SOCKS 4
		/// </summary>
		[Description("SOCKS 4")]
		Socks4 = 1,
		/// <summary>
		/// SOCKS 4A
		/// </summary>
		[Description("SOCKS 4A")]
		Socks4a,
		/// <summary>
		/// SOCKS 5
		/// </summary>
		[Description("SOCKS 5")]
		Socks5,
		/// <summary>
		/// HTTP Connect
		/// </summary>
		[Description("HTTP Connect")]
		HttpConnect,
	}

	/// <summary>
	/// Key algorithms
	/// </summary>
	public enum KeyAlgorithmMode
	{
		/// <summary>
		/// RSA
		/// </summary>
		Rsa,
		/// <summary>
		/// DSS
		/// </summary>
		Dss
	}

	/// <summary>
	/// Key verification mode
	/// </summary>
	public enum KeyVerifyingMode
	{
		/// <summary>
		/// We accept any key
		/// </summary>
		AcceptAnyKey,

		/// <summary>
		/// The FingreprintHash of the key must match the value provided by a developer. In this case, we take hashes from the locally stored collection in LocalyStoredFingerprint.
		/// </summary>
		LocalyStoredFingerprint,

		/// <summary>
		/// No key can be accepted
		/// </summary>
		RejectKey
	}

	/// <summary>
	/// SFTP signature hash algorithms
	/// </summary>
	public enum SFTPSignatureHashAlgorithm
	{
		/// <summary>
		/// MD5
		/// </summary>
		[Description("MD5")]
		MD5,
		/// <summary>
		/// SHA1
		/// </summary>
		[Description("SHA1")]
		SHA1,
		/// <summary>
		/// MD5SHA1
		/// </summary>
		[Description("MD5SHA1")]
		MD5SHA1,
		/// <summary>
		/// GOST R3411-94
		/// </summary>
		[Description("GOST_R3411_94")]
		GOST_R3411_94,
		/// <summary>
		/// SHA256
		/// </summary>
		[Description("SHA256")]
		SHA256,
		/// <summary>
		/// SHA384
		/// </summary>
		[Description("SHA384")]
		SHA384,
		/// <summary>
		/// SHA512
		/// </summary>
		[Description("SHA512")]
		SHA512

	}

	/// <summary>
	/// TLS SSL
	/// </summary>
	public enum TlsSsl
	{
		/// <summary>
		/// SSL 3.0
		/// </summary>
		[Description("SSL 3.0")]
		SSL30,
		/// <summary>
		/// TLS 1.0
		/// </summary>
		[Description("TLS 1.0")]
		TLS10,
		/// <summary>
		/// TLS 1.1
		/// </summary>
		[Description("TLS 1.1")]
		TLS11,
		/// <summary>
		/// TLS 1.2
		/// </summary>
		[Description("TLS 1.2")]
		TLS12,
		/// <summary>
		/// TLS 1.3
		/// </summary>
		[Description("TLS 1.3")]
		TLS13
	}

	/// <summary>
	/// File Transfer transport protocol
	/// </summary>
	public enum TransportProtocol
	{
		/// <summary>
		/// FTP
		/// </summary>
		[Description("FTP")]
		FTP,
		/// <summary>
		/// FTPS Implicit
		/// </summary>
		[Description("FTPS Implicit")]
		FTPSImplicit,
		/// <summary>
		/// FTPS Explicit
		/// </summary>
		[Description("FTPS Explicit")]
		FTPSExplicit,
		/// <summary>
		/// SFTP
		/// </summary>
		[Description("SFTP")]
		SFTP
	}

	/// <summary>
	/// What an upload does when the remote file exists; the values are Rebex.IO.ActionOnExistingFiles'.
	/// </summary>
	public enum FileTransferActionOnExistingFiles
	{
		[Description("Throw an error")]
		ThrowException,
		[Description("Overwrite all")]
		OverwriteAll,
		[Description("Overwrite older")]
		OverwriteOlder,
		[Description("Overwrite if the size differs")]
		OverwriteDifferentSize,
		[Description("Resume if possible")]
		ResumeIfPossible,
		[Description("Skip all")]
		SkipAll
	}
}

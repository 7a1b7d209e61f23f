// Stand-in for Rebex.Security.Certificates (Rebex is commercial and not used here): the server certificate
// as handed over by .NET's SslStream, and its chain validated with X509Chain.
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    [Flags]
    public enum ValidationStatus
    {
        TimeNotValid = 1,
        Revoked = 2,
        RootNotTrusted = 4,
        IncompleteChain = 8,
        Malformed = 16,
        CnNotMatch = 32,
        UnknownError = 64
    }

    [Flags]
    public enum ValidationOptions
    {
        None = 0
    }

    public class Certificate
    {
        public Certificate(X509Certificate2 certificate)
        {
            Inner = certificate;
        }

        public X509Certificate2 Inner { get; }

        /// <summary>
        /// The SHA1 hash of the certificate as hex digits.
        /// </summary>
        public string Thumbprint => Inner.Thumbprint;
    }

    public class ValidationResult
    {
        public ValidationResult(ValidationStatus status, int nativeErrorCode)
        {
            Status = status;
            NativeErrorCode = nativeErrorCode;
        }

        public bool Valid => Status == 0;
        public ValidationStatus Status { get; }
        public int NativeErrorCode { get; }
    }

    public class CertificateChain
    {
        private readonly X509Certificate2 _leaf;
        private readonly SslPolicyErrors _policyErrors;

        public CertificateChain(X509Certificate2 leaf, SslPolicyErrors policyErrors)
        {
            _leaf = leaf;
            _policyErrors = policyErrors;
        }

        /// <summary>
        /// Builds the chain with the machine's trust store and checks the name the server was
        /// reached under against the certificate.
        /// </summary>
        public ValidationResult Validate(string serverName, ValidationOptions options)
        {
            ValidationStatus status = 0;
            var nativeError = 0;
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                if (!chain.Build(_leaf))
                {
                    foreach (var chainStatus in chain.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NoError))
                    {
                        switch (chainStatus.Status)
                        {
                            case X509ChainStatusFlags.NotTimeValid:
                            case X509ChainStatusFlags.NotTimeNested:
                                status |= ValidationStatus.TimeNotValid;
                                break;
                            case X509ChainStatusFlags.Revoked:
                                status |= ValidationStatus.Revoked;
                                break;
                            case X509ChainStatusFlags.UntrustedRoot:
                                status |= ValidationStatus.RootNotTrusted;
                                break;
                            case X509ChainStatusFlags.PartialChain:
                                status |= ValidationStatus.IncompleteChain;
                                break;
                            case X509ChainStatusFlags.NotSignatureValid:
                            case X509ChainStatusFlags.InvalidExtension:
                            case X509ChainStatusFlags.InvalidBasicConstraints:
                                status |= ValidationStatus.Malformed;
                                break;
                            case X509ChainStatusFlags.RevocationStatusUnknown:
                            case X509ChainStatusFlags.OfflineRevocation:
                                break;
                            default:
                                status |= ValidationStatus.UnknownError;
                                nativeError = (int)chainStatus.Status;
                                break;
                        }
                    }
                }
            }

            if ((_policyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
                || (!string.IsNullOrEmpty(serverName) && !MatchesName(serverName)))
            {
                status |= ValidationStatus.CnNotMatch;
            }

            return new ValidationResult(status, nativeError);
        }

        private bool MatchesName(string serverName)
        {
            var names = _leaf.Extensions.OfType<X509Extension>()
                .Where(e => e.Oid?.Value == "2.5.29.17")
                .SelectMany(e => e.Format(false).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(n => n.Trim())
                .Where(n => n.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase) || n.StartsWith("DNS:", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(n.IndexOf(n.Contains("=") ? '=' : ':') + 1))
                .ToList();
            names.Add(_leaf.GetNameInfo(X509NameType.SimpleName, false));

            return names.Any(n => string.Equals(n, serverName, StringComparison.OrdinalIgnoreCase)
                || (n.StartsWith("*.") && serverName.IndexOf('.') > 0
                    && string.Equals(n.Substring(2), serverName.Substring(serverName.IndexOf('.') + 1), StringComparison.OrdinalIgnoreCase)));
        }
    }
}

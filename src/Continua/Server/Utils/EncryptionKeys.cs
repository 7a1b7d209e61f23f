using Continua.Shared.Constants;

namespace Continua.Server.Utils
{
    /// <summary>
    /// The symmetric encryption key and vector (base64): the server's come from its app settings; an
    /// agent is handed the server's through Load.
    /// </summary>
    public static class EncryptionKeys
    {
        public static string SymmetricEncryptionKey { get; private set; } = Constants.SymmetricEncryptionKey;

        public static string SymmetricEncryptionVector { get; private set; } = Constants.SymmetricEncryptionVector;

        public static void Load(string publicKey, string privateKey, string publicVersion)
        {
            SymmetricEncryptionKey = privateKey;
            SymmetricEncryptionVector = publicKey;
        }
    }
}

/*
 * Encrypts and decrypts byte arrays and strings with Rijndael, using a key and IV fixed at
 * construction. One encryptor and one decryptor are created once and reused for every call. Create
 * builds the key and IV from configured base64 strings, which must be set.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Continua.Shared
{
    public class SymmetricEncryption
    {
        private readonly ICryptoTransform _encryptorTransform;
        private readonly ICryptoTransform _decryptorTransform;

        public SymmetricEncryption(byte[] key, byte[] vector)
        {
            // With RijndaelManaged defaults, meaning a 128-bit block, CBC mode and PKCS7 padding,
            // the IV must be 16 bytes and the key 16, 24 or 32 bytes, or the setters throw.
            using (var rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.Key = key;
                rijndaelManaged.IV = vector;
                _encryptorTransform = rijndaelManaged.CreateEncryptor(key, vector);
                _decryptorTransform = rijndaelManaged.CreateDecryptor(key, vector);
            }
        }

        public byte[] Encrypt(string value)
        {
            return Encrypt(value, Encoding.UTF8);
        }

        public byte[] Encrypt(string value, Encoding encoding)
        {
            var bytes = encoding.GetBytes(value);
            return Encrypt(bytes);
        }

        public byte[] Encrypt(byte[] value)
        {
            // PKCS7 pads to the next 16-byte block, so 5 input bytes give 16 output bytes and 16
            // input bytes give 32.
            byte[] outBlock = _encryptorTransform.TransformFinalBlock(value, 0, value.Length);
            return outBlock;
        }

        public byte[] Decrypt(byte[] value)
        {
            // Ciphertext made with a different key or IV, or cut short, normally fails the padding
            // check and throws CryptographicException.
            byte[] outBlock = _decryptorTransform.TransformFinalBlock(value, 0, value.Length);
            return outBlock;
        }

        /// <summary>
        /// Unlike Encrypt(string), this overload has no UTF-8 default, so the caller must give the
        /// encoding used when encrypting.
        /// </summary>
        public string Decrypt(byte[] value, Encoding encoding)
        {
            var bytes = Decrypt(value);
            return encoding.GetString(bytes);
        }

        public static SymmetricEncryption Create()
        {
            var encryptionKey = Constants.SymmetricEncryptionKey;
            var encryptionVector = Constants.SymmetricEncryptionVector;

            // A null or empty key or vector throws here, before any hashing.
            if(string.IsNullOrEmpty(encryptionKey) || string.IsNullOrEmpty(encryptionVector))
            {
                throw new System.InvalidOperationException("The Symmetric Encryption key or vector has not been configured in the app.config.");
            }

            using (var alg = SHA256.Create())
            {
                // SHA-256 turns any decoded key length into 32 bytes, which gives a 256-bit key.
                // Invalid base64 throws FormatException.
                var keyHashBytes = alg.ComputeHash(Convert.FromBase64String(encryptionKey));
                var vectorHashBytes = alg.ComputeHash(Convert.FromBase64String(encryptionVector));
                // Only the first 16 hash bytes are kept, to match the 128-bit block size.
                var vectorBytes = vectorHashBytes.Take(16).ToArray();

                return new SymmetricEncryption(keyHashBytes, vectorBytes);
            }
        }

    }
}

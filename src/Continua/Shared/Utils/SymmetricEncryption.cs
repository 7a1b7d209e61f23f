/*
 * Encrypts and decrypts bytes or text with Rijndael, keeping one encryptor and one decryptor built
 * from a key and an initialization vector. The Create factories take the configured Base64 key and
 * vector, decode them, and hash each with SHA-256. That way any input length yields a 32-byte key
 * and a 16-byte vector.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Continua.Server.Utils;

namespace Continua.Shared.Utils
{
    public class SymmetricEncryption
    {
        private readonly ICryptoTransform _encryptorTransform;
        private readonly ICryptoTransform _decryptorTransform;

        /// <summary>
        /// Uses key and vector exactly as given; sizes Rijndael does not accept throw when they are
        /// set, and only the byte[] Create overload adjusts the sizes first.
        /// </summary>
        public SymmetricEncryption(byte[] key, byte[] vector)
        {
            using (var encryptor = new RijndaelManaged())
            {
                encryptor.Key = key;
                encryptor.IV = vector;

                // The transforms are kept after the algorithm object is disposed at the end of the
                // using block.
                _encryptorTransform = encryptor.CreateEncryptor(key, vector);
                _decryptorTransform = encryptor.CreateDecryptor(key, vector);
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
            return _encryptorTransform.TransformFinalBlock(value, 0, value.Length);
        }

        public byte[] Decrypt(byte[] value)
        {
            return _decryptorTransform.TransformFinalBlock(value, 0, value.Length);
        }

        /// <summary>
        /// value must come from text encrypted with the same encoding; Encrypt(string) uses UTF-8.
        /// </summary>
        public string Decrypt(byte[] value, Encoding encoding)
        {
            var bytes = Decrypt(value);
            return encoding.GetString(bytes);
        }

        public static SymmetricEncryption Create()
        {
            var key = EncryptionKeys.SymmetricEncryptionKey;
            var vector = EncryptionKeys.SymmetricEncryptionVector;

            // Rejects empty settings and the placeholder marker, compared case-insensitively,
            // before any Base64 decoding.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(vector) || key.Equals("*not-set*", StringComparison.OrdinalIgnoreCase) || vector.Equals("*not-set*", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The Symmetric Encryption key or vector has not been configured. Ensure that the user that the service in running under has write access to the service configuration file, then restart the service.");

            return Create(key, vector);
        }

        public static SymmetricEncryption Create(string key, string vector)
        {
            // Text that is not valid Base64 throws FormatException here.
            var keyBytes = Convert.FromBase64String(key);
            var vectorBytes = Convert.FromBase64String(vector);

            return Create(keyBytes, vectorBytes);
        }

        public static SymmetricEncryption Create(byte[] key, byte[] vector)
        {
            using (var sha256 = SHA256.Create())
            {
                //sha256 returns a 32 byte hash, which is the correct size for AES key
                var keyFinal = sha256.ComputeHash(key);

                //AES vector must be 16 bytes. Grab the first 16 bytes of the hash
                var vectorFinal = sha256.ComputeHash(vector).Take(16).ToArray();

                return new SymmetricEncryption(keyFinal, vectorFinal);
            }
        }
    }
}

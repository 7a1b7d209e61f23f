// Stand-in for EldoS SecureBlackbox SSH (commercial): a server host key, read from the SSH wire
// form SSH.NET receives ("ssh-rsa", then the exponent and modulus as SSH mpints).
using System;
using System.Text;

namespace SBSSHKeyStorage
{
    public class TElSSHKey
    {
        public string Algorithm { get; private set; }

        public byte[] RSAPublicExponent { get; private set; } = new byte[0];

        /// <summary>
        /// As the mpint is sent: a positive modulus with its top bit set keeps its leading zero byte.
        /// </summary>
        public byte[] RSAPublicModulus { get; private set; } = new byte[0];

        internal static TElSSHKey FromHostKey(string hostKeyName, byte[] blob)
        {
            var key = new TElSSHKey { Algorithm = hostKeyName };
            var offset = 0;
            var type = Encoding.ASCII.GetString(ReadString(blob, ref offset));
            if (type == "ssh-rsa")
            {
                key.RSAPublicExponent = ReadString(blob, ref offset);
                key.RSAPublicModulus = ReadString(blob, ref offset);
            }
            return key;
        }

        private static byte[] ReadString(byte[] blob, ref int offset)
        {
            var length = (blob[offset] << 24) | (blob[offset + 1] << 16) | (blob[offset + 2] << 8) | blob[offset + 3];
            var value = new byte[length];
            Array.Copy(blob, offset + 4, value, 0, length);
            offset += 4 + length;
            return value;
        }
    }
}

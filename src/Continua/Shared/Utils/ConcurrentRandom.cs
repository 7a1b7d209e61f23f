/*
 * Gives each thread its own System.Random, seeded from a cryptographic generator, and exposes its
 * Next overloads as static calls.
 */
using System;
using System.Security.Cryptography;

namespace Continua.Shared.Utils
{
    public static class ConcurrentRandom
    {
        /// <summary>
        /// ThreadStatic keeps one instance per thread, created lazily by Instance, so a single
        /// Random is never shared between threads.
        /// </summary>
        [ThreadStatic]
        private static System.Random _local;

        private static System.Random Instance
        {
            get
            {
                if (_local == null)
                    _local = new System.Random(GetRandomSeed());
                return _local;
            }
        }

        public static int Next() => Instance.Next();
        public static int Next(int maxValue) => Instance.Next(maxValue);
        public static int Next(int minValue, int maxValue) => Instance.Next(minValue ,maxValue);
        

        private static int GetRandomSeed()
        {
            byte[] bytes = new byte[4];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            // Masking the top bit keeps the big-endian seed non-negative; for example, bytes FF 00
            // 00 01 give 0x7F000001.
            return (bytes[0] & 0x7f) << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        }
    }
}

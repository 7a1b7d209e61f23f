using System.Text;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Random values for names and tokens, drawn from ConcurrentRandom.
    /// </summary>
    public static class Random
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Letters and digits only, so the result is safe in file names and as padding.
        /// </summary>
        public static string GetRandomString(int length)
        {
            var sb = new StringBuilder(length);
            for (var i = 0; i < length; i++)
            {
                sb.Append(Characters[ConcurrentRandom.Next(Characters.Length)]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A number from 0 up to but not including maxValue.
        /// </summary>
        public static int GetRandomNumber(int maxValue)
        {
            return ConcurrentRandom.Next(maxValue);
        }
    }
}

using System;
using System.Text;

namespace Continua.Shared.Utils
{
    public static class TextEncoding
    {
        // Map 0x00..0xFF bytes <-> U+0000..U+00FF chars without transformation
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Repairs UTF-16 text read one char per byte, where zero high bytes show up as '\0'. The
        /// input comes back unchanged unless both the zero pattern and the decoded result pass
        /// their checks. Null becomes empty.
        /// </summary>
        public static string DetectAndFixMisreadUtf16(string input)
        {
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;

            // Quick scan
            int zeros = 0;
            for (int i = 0; i < input.Length; i++)
                if (input[i] == '\0') zeros++;
            if (zeros == 0) return input;

            // Count zeros at even/odd positions
            int zerosEven = 0, zerosOdd = 0;
            for (int i = 0; i < input.Length; i++)
                if (input[i] == '\0')
                {
                    if ((i & 1) == 0) zerosEven++; else zerosOdd++;
                }

            // For example, "AB" in UTF-16LE read bytewise is "A\0B\0". That gives zeros at 1 and
            // 3, zerosOdd 2, zerosEven 0 and a ratio of 0.5, so it counts as little-endian. Both
            // checks need a 3:1 skew and at least 10% zeros.
            double zeroRatio = zeros / (double)input.Length;

            // LE-looking: zeros near odd indices (high byte zero)
            bool looksLittle = zerosOdd >= zerosEven * 3 && zeroRatio >= 0.10;

            // BE-looking: zeros near even indices (high byte zero)
            bool looksBig = zerosEven >= zerosOdd * 3 && zeroRatio >= 0.10;

            if (!looksLittle && !looksBig) return input;

            // Reinterpret char bytes as UTF-16
            var raw = Latin1.GetBytes(input); // preserves 0x00..0xFF
            // An odd trailing byte cannot form a UTF-16 unit, so it is dropped.
            if ((raw.Length & 1) == 1) Array.Resize(ref raw, raw.Length - 1);

            var s = looksLittle ? Encoding.Unicode.GetString(raw)         // UTF-16LE
                              : Encoding.BigEndianUnicode.GetString(raw); // UTF-16BE

            // A leading byte order mark is removed from the decoded text.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);

            // Accept only if the decoded text has few nulls and is mostly printable
            if (!LooksSaneAfterFix(s)) return input;

            return s;
        }

        private static bool LooksSaneAfterFix(string s)
        {
            if (s.Length == 0) return true;

            int nulls = 0;
            int printable = 0;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\0') { nulls++; continue; }

                if (c == '\n' || c == '\r' || c == '\t' || !char.IsControl(c))
                    printable++;
            }

            // The result is accepted with at most 5% nulls and at least 70% printable chars. Tab,
            // CR and LF count as printable.
            double nullRatio = nulls / (double)s.Length;
            double printRatio = printable / (double)s.Length;

            // Must be mostly printable and have few remaining nulls
            return nullRatio <= 0.05 && printRatio >= 0.70;
        }

    }
}

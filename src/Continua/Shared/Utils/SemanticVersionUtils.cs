using System;
using NuGet.Versioning;
using Version = NuGet.Versioning.SemanticVersion;

namespace Continua.Shared.Utils
{
    public static class SemanticVersionUtils
    {
        /// <summary>
        ///     Converts the string representation of a version number to an equivalent SemanticVersion. A return value indicates
        ///     whether the conversion succeeded or failed.
        /// </summary>
        /// <returns>
        ///     true if the value parameter was converted successfully; otherwise, false.
        /// </returns>
        /// <param name="value">A string that contains a version number to parse.</param>
        /// <param name="semanticVersion">When this method returns, contains a SemanticVersion instance <see cref="Version" />
        ///     equivalent of the version number that is contained in value, if the conversion succeeded, or null if the
        ///     conversion failed. The conversion fails if the value parameter is null or is not a properly formatted version
        ///     string.</param>
        public static bool TryParseNonStrict(string value, out Version semanticVersion)
        {
            semanticVersion = null;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // A bare major gains a minor part. For example, "5" becomes "5.0", which then reaches
            // the System.Version fallback and becomes "5.0.0".
            if (!value.Contains("."))
            {
                value += ".0";
            }

            if (Version.TryParse(value, out semanticVersion))
            {
                return true;
            }

            // System.Version accepts two to four parts. Parts that are absent come back as -1 and
            // are clamped to 0, so "1.2" becomes "1.2.0".
            System.Version v;
            var result = System.Version.TryParse(value, out v);

            if (result == true)
            {
                var minor = v.Minor < 1 ? 0 : v.Minor;
                var build = v.Build < 1 ? 0 : v.Build;
                value = $"{v.Major}.{minor}.{build}";
                if (v.Revision > 0)
                {
                    value += $".{v.Revision}";
                }
                return Version.TryParse(value, out semanticVersion);
            }
            return false;
        }
    }
}

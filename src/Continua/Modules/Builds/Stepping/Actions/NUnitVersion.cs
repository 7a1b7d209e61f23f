/*
 * Parses a string such as "NUnit2.6.4" into numeric Major, Minor and Build parts and a text
 * Revision. It stops at the first missing or non-numeric part and leaves the later fields at their
 * defaults. A string without the prefix leaves every field at its default.
 */
using System;
using System.Linq;

namespace Continua.Modules.Builds.Stepping.Actions
{
    internal class NUnitVersion
    {
        public NUnitVersion(string version)
        {
            // Resharper disable StringLiteralTypo
            var nunitPrefix = "NUnit";
            // Resharper restore StringLiteralTypo
            if(!version.StartsWith(nunitPrefix, StringComparison.InvariantCultureIgnoreCase))
                return;

            // Empty entries are dropped, so "NUnit2..6" reads as 2.6, and "NUnit2.6.4.beta" splits
            // into 2, 6, 4 and beta.
            var versionElements = version.Substring(nunitPrefix.Length).Split(new[] {'.'}, StringSplitOptions.RemoveEmptyEntries);
            var elementCount = versionElements.Count();

            int value;
            if(elementCount <= 0 || !int.TryParse(versionElements[0], out value))
                return;
            Major = value;

            if(elementCount <= 1 || !int.TryParse(versionElements[1], out value))
                return;
            Minor = value;

            if(elementCount <= 2 || !int.TryParse(versionElements[2], out value))
                return;
            Build = value;

            // The fourth element is kept as raw text, and any further elements are ignored.
            if(elementCount > 3)
                Revision = versionElements[3];
        }

        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public string Revision { get; set; }
    }
}

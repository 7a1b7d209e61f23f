/*
 * Parses a version label such as "NUnit2.6.4" into numeric parts, leaving any part it cannot read
 * at its default of 0, or null for Revision.
 */
namespace Continua.Modules.Builds.Actions
{
    using JetBrains.Annotations;
    using System;

    [UsedImplicitly]
    internal class NUnitVersion
    {
        public NUnitVersion([NotNull] string version)
        {
            // Matching ignores case, so "nunit3.10" is read too; any other prefix leaves every
            // part unset.
            if (!version.StartsWith("NUnit", StringComparison.OrdinalIgnoreCase))
                return;

            // Empty entries are dropped, so "NUnit2..6" yields Major 2 and Minor 6.
            var split = version.Substring("NUnit".Length).Split(
                new char[] { '.' },
                StringSplitOptions.RemoveEmptyEntries);

            var splitCount = split.Length;
            int num;

            if (splitCount <= 0 || !int.TryParse(
                split[0],
                out num))
            {
                return;
            }

            Major = num;

            // Parsing stops at the first part that is missing or not an integer, so later parts
            // stay unset even if readable.
            if (splitCount <= 1 || !int.TryParse(
                split[1],
                out num))
            {
                return;
            }

            Minor = num;

            if (splitCount <= 2 || !int.TryParse(
                split[2],
                out num))
            {
                return;
            }

            Build = num;

            // Revision is kept as raw text, such as "beta" from "NUnit2.6.4.beta", and is set only
            // after three numeric parts parse.
            if (splitCount > 3)
                Revision = split[3];
        }

        [UsedImplicitly]
        public int Major
        {
            get;
            set;
        }

        [UsedImplicitly]
        public int Minor
        {
            get;
            set;
        }

        [UsedImplicitly]
        public int Build
        {
            get;
            set;
        }

        [UsedImplicitly]
        public string Revision
        {
            get;
            set;
        }
    }
}

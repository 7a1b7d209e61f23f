/*
 * Wraps a version string as a descriptor backed by a parsed NuGetVersion, so queries can compare
 * versions in semantic order and read parts such as Major or Release. The base
 * StringValueDescriptor keeps the raw text, while the parsed version drives GetValue, the
 * comparisons and member lookup. Text that fails to parse is held as version 0.0.0, so a bad
 * string still compares and reports members instead of failing. TryParseStrict is for callers that
 * need to know whether the text was a valid strict version.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Descriptors;
using NuGet.Versioning;

namespace Continua.Modules.Builds.Descriptors
{
    public class SemanticVersionDescriptor : StringValueDescriptor
    {
        #region Constructors
        /// <summary>
        /// Parsed form of the text, set once by a constructor and read by every member below.
        /// </summary>
        private NuGetVersion _nuGetVers;

        /// <summary>
        /// Lenient parse: text NuGetVersion cannot read becomes 0.0.0, so GetValue reports "0.0.0"
        /// while the base still holds the original text.
        /// </summary>
        public SemanticVersionDescriptor(string version) : base(version)
        {
            if (!NuGetVersion.TryParse(version, out _nuGetVers))
            {
                _nuGetVers = new NuGetVersion("0.0.0");
            }
        }
        /// <summary>
        /// Takes an already parsed version so TryParseStrict does not parse twice.
        /// </summary>
        private SemanticVersionDescriptor(string version, NuGetVersion nuGetVers) : base(version)
        {
            _nuGetVers = nuGetVers;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Uses NuGet's strict SemVer parse. On failure the out value is still usable: it wraps the
        /// original text with version 0.0.0, and the method returns false.
        /// </summary>
        public static bool TryParseStrict(string version, out SemanticVersionDescriptor semVers)
        {
            if (NuGetVersion.TryParseStrict(version, out var versionOut))
            {
                semVers = new SemanticVersionDescriptor(version, versionOut);
                return true;
            }
            semVers = new SemanticVersionDescriptor(version, new NuGetVersion("0.0.0"));
            return false;

        }

        #endregion

        #region Overridden members of IDescriptor

        /// <summary>
        /// Returns the normalised full string, with release label and metadata, not the raw text;
        /// e.g. text "1.0" reports "1.0.0", and unparseable text reports "0.0.0".
        /// </summary>
        public override object GetValue()
        {
            return _nuGetVers.ToFullString();
        }

        #endregion

        /// <summary>
        /// Falls back to 0.0.0 if the field is null; the comparisons read both sides through here.
        /// </summary>
        private NuGetVersion GetVersion()
        {
            return _nuGetVers ?? new NuGetVersion("0.0.0");
        }

        #region Overridden members of ValueDescriptor

        /// <summary>
        /// Only another SemanticVersionDescriptor can be equal, and the parsed versions are
        /// compared, so two texts that parse to the same version, such as "1.0" and "1.0.0", are
        /// equal.
        /// </summary>
        public override bool EqualTo(IDescriptor other)
        {
            if (!(other is SemanticVersionDescriptor otherSemVers))
            {
                return false;
            }

            var otherVersion = otherSemVers.GetVersion();
            return otherVersion == _nuGetVers;
        }

        /// <summary>
        /// Any descriptor that is not a SemanticVersionDescriptor counts as smaller, so this
        /// returns true for it, while LessThan returns false for the same input.
        /// </summary>
        public override bool GreaterThan(IDescriptor other)
        {
            if (!(other is SemanticVersionDescriptor otherSemVers))
            {
                return true;
            }
            var otherVersion = otherSemVers.GetVersion();
            var localVerion = GetVersion();
            return localVerion > otherVersion;
        }

        public override bool LessThan(IDescriptor other)
        {
            if (!(other is SemanticVersionDescriptor otherSemVers))
            {
                return false;
            }
            var otherVersion = otherSemVers.GetVersion();
            var localVerion = GetVersion();
            return localVerion < otherVersion;
        }

        #endregion

        #region Overridden members of DynamicDescriptor

        public override IEnumerable<string> GetMemberNames()
        {
            // Only these seven names are advertised; TryGetMember also answers Build, Revision,
            // MinorRevision, MajorRevision and SpecialVersion.
            return new[] { "Major", "Minor", "Patch", "Release", "MetaData", "IsPrerelease", "HasMetadata" };
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = default;
            // Matching ignores letter case, and each hit builds a new child descriptor from the
            // parsed version; e.g. "1.2.3-beta" gives Major 1, Minor 2, Patch 3 and Release
            // "beta".
            switch (name.ToLower())
            {
                case "major":
                    descriptor = new NumericDescriptor(_nuGetVers.Major)
                    {
                        Description = "The major component of the version number. e.g. X in 'X.y.z'"
                    };
                    return true;
                case "minor":
                    descriptor = new NumericDescriptor(_nuGetVers.Minor)
                    {
                        Description = "The minor component of the version number. e.g. Y in 'x.Y.z'"
                    };
                    return true;
                case "build":
                    descriptor = new NumericDescriptor(_nuGetVers.Version.Build)
                    {
                        Description = "The build component of the version number"
                    };
                    return true;
                case "revision":
                    descriptor = new NumericDescriptor(_nuGetVers.Revision)
                    {
                        Description = "\tThe revision component of the version number"
                    };
                    return true;
                case "minorrevision":
                    descriptor = new NumericDescriptor(_nuGetVers.Version.MinorRevision);
                    return true;
                case "majorrevision":
                    descriptor = new NumericDescriptor(_nuGetVers.Version.MajorRevision);
                    return true;
                case "specialversion":
                // SpecialVersion is an alias that returns the same release label.
                case "release":
                    descriptor = new TextDescriptor(_nuGetVers.Release)
                    {
                        Description = "The full pre-release label for the version"
                    };
                    return true;
                case "metadata":
                    descriptor = new TextDescriptor(_nuGetVers.Metadata)
                    {
                        Description = "The metadata string after the plus at the end of the version number"
                    };
                    return true;
                case "patch":
                    descriptor = new NumericDescriptor(_nuGetVers.Patch)
                    {
                        Description = "The patch component of the version number. e.g. Z in 'x.y.Z'"
                    };
                    return true;
                case "isprerelease":
                    descriptor = new BooleanDescriptor(_nuGetVers.IsPrerelease)
                    {
                        Description = "True if pre-release labels exist for the version"
                    };
                    return true;
                case "hasmetadata":
                    descriptor = new BooleanDescriptor(_nuGetVers.HasMetadata)
                    {
                        Description = "True if metadata exists for the version"
                    };
                    return true;
            }
            // Unknown names fail here without consulting the base class.
            return false;
        }

        #endregion
    }
}

/*
 * Splits a dotted four-part version string into `Major`, `Minor`, `Build` and `Revision` members
 * for the query system. A selection name, "default" or "dotnet", set by `VersionTypeDescriptor`,
 * decides whether the third part is read as the revision or as the build. The string is parsed
 * again on each member lookup.
 */
using System.Collections.Generic;
using Continua.Querying.Descriptors;

namespace Continua.Modules.Builds.Querying
{
    public class VersionDescriptor : Descriptor
    {
        private string _selectionName;

        private string _version;
        private string _major;
        private string _minor;
        private string _build;
        private string _revision;

        /// <summary>
        /// The parameter shares the field's name, so `this.` is what sends the value to the field.
        /// Without it the parameter would just be assigned to itself.
        /// </summary>
        public VersionDescriptor(string selectionName, string _version)
        {
            _selectionName = selectionName;
            this._version = _version;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // The parse runs on every lookup and resets all four parts first, so no value from an
            // earlier lookup is left behind.
            ParseVersionString();

            // `ToLower` makes the match ignore case: "Major" and "MAJOR" both resolve.
            switch (name.ToLower())
            {
                case "major":
                    descriptor = new TextDescriptor(_major);
                    return true;
                case "minor":
                    descriptor = new TextDescriptor(_minor);
                    return true;
                case "build":
                    descriptor = new TextDescriptor(_build);
                    return true;
                case "revision":
                    descriptor = new TextDescriptor(_revision);
                    return true;
            }

            return false;
        }

        public override object GetValue()
        {
            return _version;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Major", "Minor", "Build", "Revision" };
        }

        /// <summary>
        /// Only a string with exactly four parts fills the fields. A string such as "1.2.3", an
        /// empty one or a null one leaves all four parts empty.
        /// </summary>
        private void ParseVersionString()
        {
            _major = string.Empty;
            _minor = string.Empty;
            _build = string.Empty;
            _revision = string.Empty;

            if (string.IsNullOrEmpty(_version))
            {
                return;
            }

            string[] versions = _version.Split(new[] { '.' });

            if (versions.Length == 4)
            {
                _major = versions[0];
                _minor = versions[1];
                if (_selectionName == "default")
                {
                    _revision = versions[2];
                    _build = versions[3];
                }
                else
                {
                    _build = versions[2];
                    _revision = versions[3];
                }
            }
        }
    }
}

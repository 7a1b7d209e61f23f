/*
 * Offers two ways of reading one version string, "Default" and "DotNet". Each resolves to a
 * `VersionDescriptor` that carries that selection name.
 */
using System.Collections.Generic;
using Continua.Querying.Descriptors;

namespace Continua.Modules.Builds.Querying
{
    public class VersionTypeDescriptor : Descriptor
    {
        private string _version;

        public VersionTypeDescriptor(string version)
        {
            _version = version;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;

            // The name is lower-cased before being passed on, which meets `VersionDescriptor`'s
            // exact match on "default". Any other name returns false.
            string selectionName = name.ToLower();
            if (string.Equals(selectionName, "default") || string.Equals(selectionName, "dotnet"))
            {
                descriptor = new VersionDescriptor(selectionName, _version);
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
            return new[] { "Default", "DotNet" };
        }
    }
}

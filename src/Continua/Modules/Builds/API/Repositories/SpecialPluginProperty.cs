using System;
using System.Reflection;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in property whose change needs the listed permissions (comma separated),
    /// identifies the repository or needs a cache reset; Value holds the property's value once ValueLoaded.
    /// </summary>
    public class SpecialPluginProperty
    {
        public PropertyInfo PropertyInfo { get; set; }
        public string PermissionsRequired { get; set; }
        public bool ValueLoaded { get; set; }
        public object Value { get; set; }
        public bool Identifying { get; set; }
        public bool IdentifyingUrl { get; set; }
        public bool RequiresReset { get; set; }

        /// <summary>
        /// Whether the property's value differs between the two plug-ins. For an identifying URL,
        /// propChanged is set when the URLs differ in more than their scheme or port (those changes only need a reset).
        /// </summary>
        public bool HasPropertyChanged(object plugIn, object otherPlugIn, ref bool propChanged)
        {
            var value = PropertyInfo.GetValue(plugIn, null);
            var otherValue = PropertyInfo.GetValue(otherPlugIn, null);
            if (Equals(value, otherValue))
            {
                return false;
            }
            if (IdentifyingUrl)
            {
                Uri uri, otherUri;
                propChanged = !(Uri.TryCreate(value as string, UriKind.Absolute, out uri) && Uri.TryCreate(otherValue as string, UriKind.Absolute, out otherUri)
                    && string.Equals(uri.UserInfo + "@" + uri.Host + uri.PathAndQuery, otherUri.UserInfo + "@" + otherUri.Host + otherUri.PathAndQuery));
            }
            return true;
        }
    }
}

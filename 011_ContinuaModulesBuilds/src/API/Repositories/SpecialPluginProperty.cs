using System.Reflection;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository plug-in property whose change needs the listed permissions (comma separated);
    /// Value holds the property's value once ValueLoaded.
    /// </summary>
    public class SpecialPluginProperty
    {
        public PropertyInfo PropertyInfo { get; set; }
        public string PermissionsRequired { get; set; }
        public bool ValueLoaded { get; set; }
        public object Value { get; set; }
    }
}

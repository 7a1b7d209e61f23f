/*
 * MSBuild choices with Description text; the first three name framework versions, while MSBuild12
 * names MSBuild itself.
 */
using System.ComponentModel;

namespace Continua.Properties.PlugIns {
    public enum MSBuildVersion {
        [Description(".NET Framework 2.0")] MSBuild20,
        [Description(".NET Framework 3.5")] MSBuild35,
        [Description(".NET Framework 4.0")] MSBuild40,
        [Description("MSBuild v12.0")]MSBuild12
    }
}

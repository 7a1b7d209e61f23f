/*
 * .NET Framework choices with Description text; DotNet20 is zero and the unset default.
 */
using System.ComponentModel;

namespace Continua.Properties.PlugIns {
    public enum FrameworkVersion {
        [Description(".NET Framework 2.0")] DotNet20,
        [Description(".NET Framework 3.5")] DotNet35,
        [Description(".NET Framework 4.0")] DotNet40
    }
}

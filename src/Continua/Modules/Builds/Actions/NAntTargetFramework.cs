/*
 * NAnt target frameworks with Description display text, numbered from zero, so an unset field
 * means .NET Framework 1.0.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.Actions {
    public enum NAntTargetFramework {
        [Description(".NET Framework 1.0")] DotNet10,
        [Description(".NET Framework 1.1")] DotNet11,
        [Description(".NET Framework 2.0")] DotNet20,
        [Description(".NET Framework 3.0")] DotNet30,
        [Description(".NET Framework 3.5")] DotNet35,
        [Description(".NET Framework 4.0")] DotNet40
    }
}

using System.ComponentModel;

namespace Continua.Modules.Builds.Stepping.Actions {
    public enum PowerShellVersion {
        /// <summary>
        /// Default is 0; each other member's value is one less than its version number.
        /// </summary>
        [Description("Default")] Default,
        [Description("1.0")] One,
        [Description("2.0")] Two,
        [Description("3.0")] Three,
        [Description("4.0")] Four
    }
}

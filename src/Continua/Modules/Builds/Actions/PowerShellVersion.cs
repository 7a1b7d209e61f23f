using System.ComponentModel;

namespace Continua.Modules.Builds.Actions {
    public enum PowerShellVersion {
        /// <summary>
        /// Default and One to FivePointOne are Windows PowerShell, run with -Version unless
        /// Default; Six, Seven and CoreDefault are PowerShell Core.
        /// </summary>
        [Description("Default")] Default,
        [Description("1.0")] One,
        [Description("2.0")] Two,
        [Description("3.0")] Three,
        [Description("4.0")] Four,
        [Description("5.0")] Five,
        [Description("5.1")] FivePointOne,
        [Description("Core 6")] Six,
        [Description("Core 7")] Seven,
        [Description("Core Default")] CoreDefault
    }
}

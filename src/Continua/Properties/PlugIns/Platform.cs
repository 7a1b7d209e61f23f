/*
 * Target bitness; Default is zero and carries no Description text.
 */
using System.ComponentModel;

namespace Continua.Properties.PlugIns {
    public enum Platform {
        Default,
        [Description("32 Bit")] X86,
        [Description("64 bit")] X64,
    }
}

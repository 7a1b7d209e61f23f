/*
 * Lists platform choices, and only X86 and X64 carry Description text.
 */
namespace Continua.Modules.Builds.PropertyCollectors.PlugIns {
    using System.ComponentModel;
    
    public enum Platform {
        /// <summary>
        /// Zero, so an unset Platform value reads as Default.
        /// </summary>
        Default = 0,
        [Description("32 Bit")]
        X86 = 1,
        [Description("64 bit")]
        X64 = 2,
    }
}

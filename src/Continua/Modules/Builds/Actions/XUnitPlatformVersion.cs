/*
 * Platform choices, each labelled through a Description attribute.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.Actions
{
    public enum XUnitPlatformVersion
    {
        /// <summary>
        /// Zero, so unset fields read Default.
        /// </summary>
        [Description("Default")]
        Default = 0,
        [Description("x86")]
        X86 = 1,
    }
}

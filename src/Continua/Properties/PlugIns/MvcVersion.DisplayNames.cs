/*
 * MVC versions with Description text, numbered from zero for MVC 1.
 */
using System.ComponentModel;

namespace Continua.Properties.PlugIns {
    public enum MvcVersion {
        [Description("MVC 1")] MVC10,
        [Description("MVC 2")] MVC20,
        [Description("MVC 3")] MVC30,
        [Description("MVC 4")] MVC40
    }
}

/*
 * NAnt log indentation choices shown via Description text; Default is -1, so an unset field reads
 * Zero instead.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.Actions {
    public enum NAntLogIndentationLevel {
        [Description("<default>")] Default = -1,
        [Description("0")] Zero = 0,
        [Description("1")] One = 1,
        [Description("2")] Two = 2,
        [Description("3")] Three = 3,
        [Description("4")] Four = 4,
        [Description("5")] Five = 5,
        [Description("6")] Six = 6,
    }
}

/*
 * Comparison operators with Description phrases like "greater than", ordered from LessThan at zero
 * to GreaterThan at five.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.Stepping {
    public enum ExitCodeEqualityOperator {
        [Description("less than")] LessThan,
        [Description("less than or equal to")] LessThanOrEqual,
        [Description("equal to")] Equal,
        [Description("not equal to")] NotEqual,
        [Description("greater than or equal to")] GreaterThanOrEqual,
        [Description("greater than")] GreaterThan
    }
}

/*
 * Common settings for a variable value change: the value, optional regular expression options, and
 * flags for append or increment, expression expansion and skipping when undefined.
 */
namespace Continua.Stepping.Common
{
    public class VariableValueInfo
    {
        public string Value { get; set; }
        public bool SkipIfNotDefined { get; set; }
        public string RegExPattern { get; set; }
        public bool RegExIgnoreCase { get; set; }
        public bool RegExFirstMatchOnly { get; set; }
        public bool AppendOrIncrement { get; set; }
        public bool ExpandExpressions { get; set; }
    }
}

// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Possible suggestion types
    /// </summary>
    public enum SuggestionType
    {
        Object,
        Value,
        Namespace,
        Variable,
        Fill,
        Directory,
        Function,
        Collection
    }
}

/*
 * Lists the node kinds a parsed query tree can hold, such as sources, functions, literals, paths
 * and escapes.
 */
namespace Continua.Querying.Parser
{
    public enum QueryASTNodeType
    {
        Source,
        ObjectQuery,
        ObjectName,
        Function,
        Parameter,
        Literal,
        VariableQuery,
        Namespace,
        VariableName,
        Path,
        Escape
    }
}

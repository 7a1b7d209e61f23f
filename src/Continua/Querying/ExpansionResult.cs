/*
 * Pairs a string value with its inferred ElementType, both set by the constructor without checks
 * and later changeable.
 */
using Continua.Common.Expressions;

namespace Continua.Querying
{
    public class ExpansionResult
    {
        public ExpansionResult(ElementType inferredType, string value)
        {
            InferredType = inferredType;
            Value = value;
        }

        public ElementType InferredType { get; set; }
        public string Value { get; set; }
    }
}

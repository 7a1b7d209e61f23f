/*
 * Pairs a string value with an ElementType tag; both can be reassigned after construction.
 */
using System;

namespace Continua.Common.Expressions
{
    public class ElementTuple
    {
        public String Value { get; set; }
        public ElementType Type { get; set; }
        
        public ElementTuple(String value, ElementType type)
        {
            Value = value;
            Type = type;
        }
    }
}

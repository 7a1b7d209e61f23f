/*
 * Shorthand for an element whose value is tagged as Text.
 */
using System;

namespace Continua.Common.Expressions
{
    public class TextElement : ElementTuple
    {
        public TextElement(String value) : base(value, ElementType.Text) { }
    }
}

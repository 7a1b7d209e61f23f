/*
 * Pairs a string value with an ElementType tag; both properties stay settable after construction.
 */
namespace Continua.Common.Expressions
{
    public class ElementTuple
    {
        #region Properties

        public string Value { get; set; }
        public ElementType Type { get; set; }

        #endregion

        public ElementTuple(string value, ElementType type)
        {
            Value = value;
            Type = type;
        }
    }

    public class TextElement : ElementTuple
    {
        /// <summary>
        /// Fixes the tag to ElementType.Text, so callers pass only the string.
        /// </summary>
        public TextElement(string value) : base(value, ElementType.Text)
        {
        }
    }
}

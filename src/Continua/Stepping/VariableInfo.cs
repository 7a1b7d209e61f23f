/*
 * Holds one variable's name and value together with two flags, MaskValue and IsExpression. The
 * constructor sets all four, and each stays settable afterwards.
 */
namespace Continua.Stepping
{
    public class VariableInfo
    {
        public VariableInfo(string name, string value, bool maskValue, bool isExpression)
        {
            this.Name = name;
            this.Value = value;
            this.MaskValue = maskValue;
            this.IsExpression = isExpression;
        }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool MaskValue { get; set; }
        public bool IsExpression { get; set; }
    }
}

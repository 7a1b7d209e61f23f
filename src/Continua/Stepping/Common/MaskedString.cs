/*
 * Pairs a text with an optional display form. MaskedValue falls back to Value when no mask was
 * set, while ToString always returns the unmasked Value, so string formatting shows the real text.
 */
namespace Continua.Stepping.Common
{
    public class MaskedString
    {
        private string _maskedValue;

        public MaskedString()
        {
        }

        public MaskedString(string value)
        {
            this.Value = value;
        }

        public MaskedString(string value, string maskedValue)
            : this(value)
        {
            this.MaskedValue = maskedValue;
        }

        public string Value { get; set; }

        public string MaskedValue
        {
            get { return this._maskedValue ?? this.Value; }
            set { this._maskedValue = value; }
        }

        public override string ToString()
        {
            return this.Value;
        }
    }
}

/*
 * Defines a callback delegate for option pairs and an option-value requirement enum.
 */
namespace Continua
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType
    {
        None,
        Optional,
        Required,
    }
}

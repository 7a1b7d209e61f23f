/*
 * Choices for the marks placed around text: none, double quotes, single quotes or custom.
 */
namespace Continua.Stepping.Actions
{
    public enum TextDelimiter
    {
        None,
        DoubleQuotes,
        SingleQuotes,
        Custom
    }
}

namespace Continua.Shared.Utils
{
    /// <summary>
    /// How ProcessArguments quotes a value: Single and Double always, AutoSingle and AutoDouble only
    /// when the value holds a space.
    /// </summary>
    public enum QuoteType
    {
        None,
        Single,
        Double,
        AutoSingle,
        AutoDouble,

        // Other names callers give these values; each quotes as the value it is set to.
        Never = None,
        NeverQuote = None,
        DoNotQuote = None,
        NoQuote = None,
        NoSpaces = None,
        Always = Double,
        AlwaysQuote = Double,
        Quote = Double,
        Quoted = Double,
        QuoteString = Double,
        QuoteAll = Double,
        All = Double,
        DoubleQuote = Double,
        DoubleQuotes = Double,
        On = Double,
        ArgumentOnly = Double,
        EncapsulateAndCleanEmbedded = Double,
        Auto = AutoDouble,
        Automatic = AutoDouble,
        AutomaticallyIfRequired = AutoDouble,
        IfRequired = AutoDouble,
        IfBreakCharacters = AutoDouble,
        WhenSpace = AutoDouble,
        WhenSpaces = AutoDouble,
        WhenSpacesDetected = AutoDouble,
        Whitespace = AutoDouble,
        QuoteIfContainsSpaces = AutoDouble,
        QuoteValueWithSpace = AutoDouble,
        QuoteWhenNecessary = AutoDouble,
        DoubleWhenRequired = AutoDouble,
        SingleAndDoubleIfNeeded = AutoDouble,
        Safe = AutoDouble,
        Path = AutoDouble,
        Arg = AutoDouble
    }
}

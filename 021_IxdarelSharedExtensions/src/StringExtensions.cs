namespace Ixdarel.Shared.Extensions
{
    /// <summary>
    /// Selects the output style of ToHumanizedSummary; values without a case there behave like
    /// Default.
    /// </summary>
    public enum TimeFormat
    {
        Default,
        ShortAbbreviated,
        ShortColon,
        ShortColonPadded,
        FullTimeAbbreviated,
        FullTime
    }

    public enum CaseChangeType
    {
        None,
        LowerCase,
        SentenceCase
    }
}

namespace Continua.Modules.Builds.Stepping.Actions {
    /// <summary>
    /// Each format comes in a full and a summary variant.
    /// </summary>
    public enum ReportGeneratorReportType {
        Html,
        HtmlSummary,
        Xml,
        XmlSummary,
        Latex,
        LatexSummary
    }
}

namespace Continua.Modules.Builds.Actions {
    /// <summary>
    /// ReportGenerator -reporttypes; the member name is the report type passed.
    /// </summary>
    public enum ReportGeneratorReportType {
        Html,
        HtmlSummary,
        Xml,
        XmlSummary,
        Latex,
        LatexSummary,
        HtmlChart,
        TextSummary,
        MarkdownSummary,
        MarkdownSummaryGithub,
        MarkdownDeltaSummary,
        MarkdownDeltaSummaryGithub,
        MarkdownAssembliesSummary,
        Clover,
        Cobertura,
        Lcov,
        SonarQube
    }

    /// <summary>
    /// The HTML flavour passed for the Html report type.
    /// </summary>
    public enum ReportGeneratorHtmlReportTypes {
        Html,
        HtmlInline,
        HtmlInline_AzurePipelines,
        HtmlInline_AzurePipelines_Dark,
        HtmlInline_AzurePipelines_Light,
        Html_Light,
        Html_BlueRed
    }
}

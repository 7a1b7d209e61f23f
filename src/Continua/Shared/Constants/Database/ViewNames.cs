namespace Continua.Shared.Constants.Database
{
    public static class ViewNames
    {
        public const string BuildSummary = TableNames.BuildSummaryView;
    }
}

namespace Continua.Shared.Constants.Database
{
    /// <summary>
    /// Database type names as the migrations' IfDatabase takes them.
    /// </summary>
    public static class SupportedDatabases
    {
        public const string Postgres = "postgres";
        public const string SQLServer = "sqlserver";
    }

    public static class Engines
    {
        public const string Postgres = SupportedDatabases.Postgres;
        public const string SqlServer = SupportedDatabases.SQLServer;
    }
}

using Continua.Shared.Constants.Database;
using FluentMigrator.Runner.VersionTableInfo;

namespace Continua.Migrations
{
    /// <summary>
    /// The table in which the runner records the applied versions. Its names are lower case, so
    /// that PostgreSQL, which quotes them, finds them from plain SQL too.
    /// </summary>
    public class VersionTable : IVersionTableMetaData
    {
        public bool OwnsSchema => false;
        public string SchemaName => string.Empty;
        public string TableName => TableNames.VersionInfo.ToLower();
        public string ColumnName => "version";
        public string DescriptionColumnName => "description";
        public string UniqueIndexName => "uc_version";
        public string AppliedOnColumnName => "appliedon";

        /// <summary>
        /// Version 45 turns the version column into the primary key.
        /// </summary>
        public bool CreateWithPrimaryKey => false;
    }
}

namespace Continua.Shared.Data.Dapper
{
    /// <summary>
    /// The one-off data updates that have been applied, by version number.
    /// </summary>
    public interface IVersionData
    {
        /// <summary>
        /// True when an update with this version or a later one has been recorded.
        /// </summary>
        bool CheckMaxDataUpdateVersion(int version);

        void InsertDataUpdateVersion(int version);
    }
}

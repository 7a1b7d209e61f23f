using NHibernate;

namespace Continua.Shared.Data
{
    /// <summary>
    /// The NHibernate queries and cache control of a database, for data classes that need more
    /// than IDatabase gives.
    /// </summary>
    public interface IDatabaseNH : IDatabase
    {
        IQuery CreateQuery(string queryString);
        ISQLQuery CreateSQLQuery(string queryString);
        IQueryOver<T, T> QueryOver<T>() where T : class;
        ICriteria CreateCriteria<T>(string alias) where T : class;
        void CacheEvict<T>(object id = null);
    }
}

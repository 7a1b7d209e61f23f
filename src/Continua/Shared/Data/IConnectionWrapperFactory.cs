/*
 * Declares a factory that creates connection wrappers and reports their database type.
 */
namespace Continua.Shared.Data
{
    public interface IConnectionWrapperFactory
    {
        IConnectionWrapper NewConnection();
        DatabaseType DbType { get; }
    }
}

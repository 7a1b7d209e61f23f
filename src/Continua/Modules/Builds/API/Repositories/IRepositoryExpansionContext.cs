namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Expands and checks expressions in the repository's variable namespace.
    /// </summary>
    public interface IRepositoryExpansionContext
    {
        string ExpandQueryExpression(string expression, bool throwOnError = true);

        (bool, string) ValidateExpression(string text);
    }
}

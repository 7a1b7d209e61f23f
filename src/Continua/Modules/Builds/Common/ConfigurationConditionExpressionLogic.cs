/*
 * Declares a two-member enum that selects And or Or logic.
 */
namespace Continua.Modules.Builds.Common
{
    public enum ConfigurationConditionExpressionLogic
    {
        /// <summary>
        /// As the first member it is zero, the default value.
        /// </summary>
        And,
        Or
    }
}

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines the logic operator to be used when evaluating multiple <see cref="IExpression"/> objects.
    /// </summary>
    public enum ConditionExpressionLogic
    {
        /// <summary>
        /// Every expression must evaluate to true.
        /// </summary>
        And,
        /// <summary>
        /// At least one expression must evaluate to true.
        /// </summary>
        Or,
    }
}

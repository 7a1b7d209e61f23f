// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Decides whether execution may proceed for the given context.
    /// </summary>
    public interface IConditional<in TContext> : IConditionalMarker
        where TContext : ISteppingContext
    {
        #region Public Methods

        bool CanContinue(TContext context);

        #endregion
    }
}

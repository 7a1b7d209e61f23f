// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// A conditional that repeats: MoveNext advances to the next iteration.
    /// </summary>
    public interface IIterable<in TContext> : IConditional<TContext>, IConditionalMarker
        where TContext : ISteppingContext
    {
        #region Public Methods

        bool MoveNext(TContext context);
        string GetIterationText(TContext context);

        void LogStartMessages(TContext tContext);
        #endregion
    }
}

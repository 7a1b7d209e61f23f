/*
 * Declares callbacks for walking a log tree. Each callback receives every enclosing level, so
 * OnMessage gets its stage, action and execution and a visitor need not track its own position.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Message = Continua.Stepping.Common.Message;

namespace Continua.Modules.Builds.Logging
{
    public interface ILogVisitor
    {
        void OnStage(StageDTO stage);
        void OnStageComplete(StageDTO stage);
        void OnAction(StageDTO stage, ActionDTO action);
        void OnActionComplete(StageDTO stage, ActionDTO action);
        void OnExecution(StageDTO stage, ActionDTO action, ExecutionDTO execution);
        void OnExecutionComplete(StageDTO stage, ActionDTO action, ExecutionDTO execution);
        void OnMessage(StageDTO stage, ActionDTO action, ExecutionDTO execution, Message message);
    }
}

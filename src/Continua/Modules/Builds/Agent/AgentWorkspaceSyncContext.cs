using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Stepping.Common;

using System;
#pragma warning disable 1591
#pragma warning disable IDE1006

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Helper class allowing the syncronise workspace step to report back to the server.
    /// What is being reported is the success or failure of the sync, which determines
    /// whether we should continue with the build or not.  Signifies when the sync begins
    /// and when the sync ends.  Also allows you to simulate messages (logging) even though
    /// we are not directly using a SteppingLog in this step.
    /// </summary>
    public class AgentWorkspaceSyncContext
    {
        /// <summary>
        /// Reports a workspace sync to the server as a surrogate action, so that the server treats
        /// it like a logged step.
        /// </summary>
        private readonly IAgentCallbackService _agentCallbackSvc;
        private readonly SurrogateAction _action;
        private Execution _execution;

        //Unique key for this instance of agent, sent with callback
        private readonly Guid _callId;
        private readonly System.Threading.CancellationTokenSource _cancelTokenSource;

        //This has been added to allow server and agent steps to work together.. step renaming will break it!
        private const string AgentToServerActionTypeName = "AgentToServerWorkspaceSync";
        private const string AgentToServerActionName = "Agent To Server Workspace Sync";

        private const string ServerToAgentActionTypeName = "ServerToAgentWorkspaceSync";
        private const string ServerToAgentActionName = "Server To Agent Workspace Sync";

        public AgentWorkspaceSyncContext(IAgentCallbackService agentCallbackService, Guid callId, WorkspaceSyncDirection direction, System.Threading.CancellationTokenSource cancelTokenSource)
        {
            _agentCallbackSvc = agentCallbackService;
            _callId = callId;
            _cancelTokenSource = cancelTokenSource;

            // Any other direction value leaves _action null, and StartSync and EndSync then fail.
            switch (direction)
            {
                case WorkspaceSyncDirection.AgentToServer:
                    _action = new SurrogateAction(AgentToServerActionTypeName, AgentToServerActionName);
                    break;
                case WorkspaceSyncDirection.ServerToAgent:
                    _action = new SurrogateAction(ServerToAgentActionTypeName, ServerToAgentActionName);
                    break;
            }
        }

        /// <summary>
        /// Start the sync, tell the sever we are doing a sync.
        /// </summary>
        public void StartSync()
        {
            // An agent is executing this repository/workspace sync sub action.
            var action = new LogAction(_action);

            // Call the server to tell it we are starting
            _agentCallbackSvc.OnActionBegin(_callId, action);
            // _execution is assigned only here, so EndSync must not be called before StartSync.
            _execution = _action.OnExecuting(Guid.NewGuid(), null);
            // Call the server to tell it we are starting
            _agentCallbackSvc.OnExecutionBegin(_callId, action, _execution);
        }

        /// <summary>
        /// End the sync, tell the server we are complete
        /// Failed Sync will cause the build to stop
        /// </summary>
        /// <param name="complete">True if successful</param>
        public void EndSync(bool complete, bool warning = false)
        {
            // Failure wins: if complete is false, or the execution already failed, the result is
            // ActionFailed whatever the warning flag says. Otherwise the warning flag picks
            // ActionWarning over ActionSuccess.
            var result = complete && _execution.Result != SteppingActionResult.Failure ? (warning ? SteppingActionResult.Warning : SteppingActionResult.Success) : SteppingActionResult.Failure;
            _action.OnExecuted(_execution, result, message => _agentCallbackSvc.OnMessage(_callId, message));

            LogAction sub = new LogAction(_action);
            // Call the server to tell it we are complete
            _agentCallbackSvc.OnExecutionComplete(_callId, sub, _execution);
            _agentCallbackSvc.OnActionComplete(_callId, sub);
        }

        /// <summary>
        /// Fake a logging status message for this sync step, simulating the steppinglog
        /// </summary>
        /// <param name="messageType">The type of message</param>
        /// <param name="message">The string for the message</param>
        public void LogMessage(MessageStatusType messageType, string message)
        {
            _agentCallbackSvc.OnMessage(_callId, new Message(messageType, message));
        }

        /// <summary>
        /// Start a message group
        /// </summary>
        /// <param name="message">The title of the message</param>
        public void StartMessageGroup(string message)
        {
            _agentCallbackSvc.OnMessage(_callId, new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, message));
        }

        /// <summary>
        /// End a message group
        /// </summary>
        public void EndMessageGroup()
        {
            _agentCallbackSvc.OnMessage(_callId, new MessageGroup(MessageGroupType.End));
        }

        public System.Threading.CancellationTokenSource CancelTokenSource => _cancelTokenSource;
        public bool StopRequested => _cancelTokenSource.IsCancellationRequested;
    }
}

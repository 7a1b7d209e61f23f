using System;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Agent.Services
{
    /// <summary>
    /// WCF service implementation that receives execution requests from the server
    /// and dispatches them to the local agent build controller.
    /// </summary>
    internal class AgentExecutionService : IAgentExecutionService
    {
        private readonly IAgentBuildController _buildController;

        public AgentExecutionService(IAgentBuildController buildController)
        {
            _buildController = buildController;
        }

        /// <summary>
        /// The action is passed on as unparsed JSON.
        /// </summary>
        public void Execute(Guid executionId, string actionJson, AgentExecutionContextDTO actionContext)
        {
            _buildController.Execute(executionId, actionJson, actionContext);
        }

        public void Stop(Guid executionId)
        {
            _buildController.Stop(executionId);
        }

        public void StopAll()
        {
            _buildController.StopAll();
        }
    }
}

/*
 * WCF contract for running work on an agent: Execute starts an action under a caller-supplied
 * executionId with its context, Stop takes that same executionId, and StopAll takes no id at all.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IAgentExecutionService
    {
        [OperationContract]
        void Execute(Guid executionId, string action, AgentExecutionContextDTO actionContext);

        [OperationContract]
        void Stop(Guid executionId);

        [OperationContract]
        void StopAll();
    }
}

/*
 * Declares the WCF contract for reading the server's ServerStatus and its details, recording a new
 * status with a message, registering the web host URL and logging debug text.
 */
using System.ServiceModel;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Common.Status;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IServerStatusService
    {
        [OperationContract]
        ServerStatus GetServerStatus();

        [OperationContract]
        ServerStatusDetailsDTO GetServerStatusInfo();

        [OperationContract]
        void Record(ServerStatus mode, string message);

        [OperationContract]
        void RegisterWebHostAndPort(string url);
        [OperationContract]
        void LogDebug(string message);
    }
}

/*
 * Declares a WCF contract that lists server extensions. It also defines ExtType, whose implicit
 * values are Server = 0 and Agent = 1.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IServerExtensionService
    {
        [OperationContract]
        IEnumerable<ExtensionInfoDTO> GetServerExtensions();
    }
}

namespace Continua.Common.Services.DataTransferObjects
{
    public enum ExtType
    {
        Server,
        Agent
    }
}

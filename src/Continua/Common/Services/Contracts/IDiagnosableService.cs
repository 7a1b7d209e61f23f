/*
 * Declares a one-operation WCF contract through which a service returns a DiagnosticDTO about
 * itself.
 */
using System.ServiceModel;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IDiagnosableService
    {
        [OperationContract]
        DiagnosticDTO GetDiagnosticsForThisService();
    }
}

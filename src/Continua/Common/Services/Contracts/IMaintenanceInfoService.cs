/*
 * Declares a WCF service contract through which callers read the application mode and maintenance
 * records, record a mode change with a message, register a web host URL and send debug log
 * messages.
 */
using Continua.Common.Maintenance;
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    public interface IMaintenanceInfoService
    {
        [OperationContract]
        MaintenanceMode GetApplicationMode();

        [OperationContract]
        IList<MaintenanceRecordDTO> GetMaintenanceRecords();

        [OperationContract]
        MaintenanceRecordDTO GetCurrentMaintenanceRecord();

        [OperationContract]
        void Record(MaintenanceMode mode, string message);

        [OperationContract]
        void RegisterWebHostAndPort(string url);

        [OperationContract]
        void LogDebug(string message);
    }
}

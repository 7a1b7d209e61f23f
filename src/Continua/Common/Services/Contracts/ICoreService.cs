/*
 * Declares the WCF contract for the server's core operations: event log lookup and resolution,
 * licences, activity streams, property collectors, server properties, scheduled maintenance,
 * diagnostics reports and the global banner. Each member is a request-reply operation, so a client
 * proxy built from this interface sends one message per call and waits for the reply, even when
 * the method returns void. Paged lists take a Paging argument and come back as a
 * PageableEnumeration. A few operations also return a second value through an out parameter, which
 * travels back in the same reply.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Shared;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Common.Services.Contracts
{
    /// <summary>
    /// ServiceContract exposes the interface to WCF, and only members marked OperationContract
    /// become callable over the channel.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface ICoreService
    {
        /// <summary>
        /// The bool result and the out eventDto come back together in one reply message, so the
        /// client gets both in a single round trip.
        /// </summary>
        [OperationContract]
        bool TryGetEventById(Guid id, out EventDTO eventDto);

        [OperationContract]
        bool RemoteLicensesInstalled();

        /// <summary>
        /// entityId is nullable, so a caller may send no entity id at all.
        /// </summary>
        [OperationContract]
        IList<ActivityDTO> GetActivityStream(Guid? entityId);

        [OperationContract]
        IList<LicenseDTO> GetLicenses();

        [OperationContract]
        LicenseDTO AddLicense(string serializedLicense);

        [OperationContract]
        void DeleteLicense(Guid id);

        [OperationContract]
        PageableEnumeration<EventDTO> GetEvents(Paging paging, bool includeWarnings);

        [OperationContract]
        PageableEnumeration<EventDTO> GetEventsForSource(Guid id, bool includeResolved, Paging paging, bool includeWarnings);

        [OperationContract]
        void ResolveEvent(Guid id);

        /// <summary>
        /// The default of 0 is a C# call-site default that WCF metadata does not carry, so a client
        /// using a generated proxy instead of this interface must pass the value itself.
        /// </summary>
        [OperationContract]
        void ClearEventLog(int exceptLastCount = 0);

        [OperationContract]
        EventDTO GetEventById(Guid id);

        #region plugin-ins management

        [OperationContract]
        IList<PlugInDescription> GetPropertyCollectorPlugIns();

        /// <summary>
        /// The dictionary is the return value and the free-space figure comes through the out
        /// parameter, and both arrive in the same reply.
        /// </summary>
        [OperationContract]
        Dictionary<string, string> GetServerAppConfigProperties(out long availableFreeSpaceInMegaBytes);

        [OperationContract]
        PlugInDescription GetPropertyCollectorPlugInByName(string name);

        #endregion plugin-ins management

        [OperationContract]
        IList<PropertyCollectorDTO> GetPropertyCollectorsPaged(Paging paging);

        [OperationContract]
        PropertyCollectorDTO GetPropertyCollectorById(Guid id);

        [OperationContract]
        PropertyCollectorDTO SavePropertyCollector(PropertyCollectorDTO collectorDTO);

        [OperationContract]
        PropertyCollectorDTO DeletePropertyCollector(Guid id);

        [OperationContract]
        PropertyCollectorDTO RevertPropertyCollector(Guid id);

        [OperationContract]
        PropertyCollectorDTO UpdatePropertyCollector(PropertyCollectorDTO propertyCollectorDTO);

        [OperationContract]
        IList<PropertyDTO> GetServerProperties(bool collect = false);

        [OperationContract]
        PropertyDTO GetServerProperty(Guid id);

        [OperationContract]
        PropertyDTO GetServerPropertyByName(string @namespace, string name);

        /// <summary>
        /// updateDefault is optional only for callers compiled against this interface, because the
        /// default value is not part of the published contract.
        /// </summary>
        [OperationContract]
        PropertyDTO SetServerProperty(PropertyDTO propertyDTO, bool updateDefault = false);

        [OperationContract]
        PropertyDTO UnsetServerProperty(Guid id);

        [OperationContract]
        void LogError(string source, string errorMessage);

        #region maintenance

        [OperationContract]
        bool ScheduleMaintenance(DateTime datetime, string message);

        [OperationContract]
        void CancelMaintenance();

        [OperationContract]
        bool SetMaintenancePending(string message);

        [OperationContract]
        bool ActivateMaintenance(bool force);

        #endregion maintenance

        [OperationContract]
        ServerStartupRecordDTO GetCurrentInfo();

        [OperationContract]
        IEnumerable<PropertyCollectorDTO> GetPropertyCollectors();

        #region Diagnostics

        [OperationContract]
        IList<ReportFileDetails> GetDetailsOfLatestDiagnosticsReports(Guid userId);

        [OperationContract]
        ReportFileDetails DownloadLatestDiagnosticsReport();

        [OperationContract]
        ReportFileDetails GenerateDiagnosticsReport(Guid userId);

        #endregion Diagnostics

        [OperationContract]
        Dictionary<string, string> GetServerPropertiesByNamespace(string @namespace);

        [OperationContract]
        GlobalBannerDTO GetGlobalBanner(string previousHash, bool firstLoad);
    }
}

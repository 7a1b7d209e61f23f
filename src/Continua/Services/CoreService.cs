/*
 * Implements the core service operations for property collectors and server properties. Each
 * operation delegates to the property collector manager, the server property manager or a new
 * plug-in manager, wrapped in Run. Run makes the permission check before the work, logs errors
 * that are not ContinuaExpectedException and rethrows every error as a fault, so callers only ever
 * receive faults. GetServerProperties can make the server property manager collect from the
 * collectors before it lists the properties, so that read also saves. GetServerAppConfigProperties
 * reports static build settings and the free space of the data drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Membership;
using Continua.Modules.Builds.Common;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Services
{
    /// <summary>
    /// The core service the web calls for the property collectors and the server properties. Every
    /// operation but the read of one named property needs the right to manage the server.
    /// </summary>
    internal class CoreService : ServiceBase, ICoreService
    {
        /// <summary>
        /// The category for every error and warning this class logs.
        /// </summary>
        private const string LogCategory = "Core Service";

        private readonly IPropertyCollectorManager _propertyCollectorManager;
        private readonly IServerPropertyManager _serverPropertyManager;
        private readonly ILogger _log;

        public CoreService(ISession session, IAuthorizationManager authorizationManager, IPropertyCollectorManager propertyCollectorManager,
            IServerPropertyManager serverPropertyManager, ILogger log)
            : base(session, authorizationManager)
        {
            _propertyCollectorManager = propertyCollectorManager;
            _serverPropertyManager = serverPropertyManager;
            _log = log;
        }

        public IEnumerable<PropertyCollectorDTO> GetPropertyCollectors()
        {
            return Run("getting the property collectors", () => _propertyCollectorManager.GetPropertyCollectors(true).Map<PropertyCollectorDTO>());
        }

        public IList<PropertyCollectorDTO> GetPropertyCollectorsPaged(Paging paging)
        {
            // Only the items of the page are returned; the rest of the paging result is dropped.
            return Run("getting a page of the property collectors", () => _propertyCollectorManager.GetPropertyCollectors(paging).Items.Map<PropertyCollectorDTO>());
        }

        public PropertyCollectorDTO GetPropertyCollectorById(Guid id)
        {
            return Run($"getting the property collector with id {id}", () => _propertyCollectorManager.GetPropertyCollectorById(id).Map<PropertyCollectorDTO>());
        }

        public IList<PlugInDescription> GetPropertyCollectorPlugIns()
        {
            // A new plug-in manager is created for each call; none is kept between calls.
            return Run("getting the property collector plug-ins", () => new PlugInManager<PropertyCollectorPlugIn>().GetPlugInDescriptions());
        }

        public PlugInDescription GetPropertyCollectorPlugInByName(string name)
        {
            return Run($"getting the property collector plug-in '{name}'", () => new PlugInManager<PropertyCollectorPlugIn>().GetPlugInDescription(name));
        }

        /// <summary>
        /// The plug-in is made from the DTO's name and settings and validated before it is stored.
        /// </summary>
        public PropertyCollectorDTO SavePropertyCollector(PropertyCollectorDTO collectorDTO)
        {
            return Run($"saving the property collector '{collectorDTO?.Namespace}'", () =>
            {
                // The plug-in settings become a name-to-value map, and a plug-in with no
                // properties gets an empty map. Two properties with the same name make
                // ToDictionary throw, and Run turns that into a fault.
                var settings = collectorDTO.PlugIn?.Properties?.ToDictionary(p => p.Name, p => p.Value) ?? new Dictionary<string, string>();
                // With throwValidationExceptions the plug-in's own setting errors surface as
                // exceptions. A null instance means no plug-in has that name.
                var plugIn = new PlugInManager<PropertyCollectorPlugIn>().CreateInstance(collectorDTO.PlugIn?.Name, settings, throwValidationExceptions: true)
                             ?? throw new ValidationException($"There is no property collector plug-in named '{collectorDTO.PlugIn?.Name}'.");
                // Validation runs on the created plug-in before the manager is asked to store the
                // collector.
                PluginValidation<PropertyCollectorPlugIn>.Validate(plugIn);
                return _propertyCollectorManager.SavePropertyCollector(collectorDTO.Id, collectorDTO.Namespace, collectorDTO.RunOn, plugIn).Map<PropertyCollectorDTO>();
            });
        }

        public PropertyCollectorDTO DeletePropertyCollector(Guid id)
        {
            return Run($"deleting the property collector with id {id}", () => _propertyCollectorManager.DeletePropertyCollector(id).Map<PropertyCollectorDTO>());
        }

        public PropertyCollectorDTO RevertPropertyCollector(Guid id)
        {
            return Run($"reverting the property collector with id {id}", () => _propertyCollectorManager.RevertPropertyCollector(id).Map<PropertyCollectorDTO>());
        }

        /// <summary>
        /// With collect, the collectors that run on the server collect again first.
        /// </summary>
        public IList<PropertyDTO> GetServerProperties(bool collect = false)
        {
            return Run("getting the server properties", () =>
            {
                // Collecting first also saves the collected values and defaults, so the returned
                // list reflects them.
                if (collect)
                    _serverPropertyManager.CollectProperties(_propertyCollectorManager.GetPropertyCollectors(true));
                return _serverPropertyManager.GetProperties();
            });
        }

        public PropertyDTO GetServerProperty(Guid id)
        {
            return Run($"getting the server property with id {id}", () => _serverPropertyManager.GetPropertyById(id));
        }

        /// <summary>
        /// Any user may read one named setting (the web reads some for every user); null when it
        /// is not stored.
        /// </summary>
        public PropertyDTO GetServerPropertyByName(string @namespace, string name)
        {
            // The final false skips Run's permission check. Defaults are not consulted, so a
            // setting with no row comes back as missing even when it has a default.
            return Run($"getting the server property '{@namespace}.{name}'", () => _serverPropertyManager.GetProperty(@namespace, name, false), false);
        }

        public PropertyDTO SetServerProperty(PropertyDTO propertyDTO, bool updateDefault = false)
        {
            // The description text uses ?. so it can still be built when the DTO or its parts are
            // null.
            return Run($"setting the server property '{propertyDTO?.Namespace}.{propertyDTO?.PropertyName}'", () => _serverPropertyManager.SetProperty(propertyDTO, updateDefault));
        }

        public PropertyDTO UnsetServerProperty(Guid id)
        {
            // The result is null when the property was deleted rather than reverted.
            return Run($"unsetting the server property with id {id}", () => _serverPropertyManager.UnsetProperty(id));
        }

        /// <summary>
        /// The server's data folders and build log setting, and the free space of the drive holding
        /// its data (0 when it cannot be read).
        /// </summary>
        public Dictionary<string, string> GetServerAppConfigProperties(out long availableFreeSpaceInMegaBytes)
        {
            // An out parameter cannot be assigned inside a lambda, so the free space goes through
            // this local and is copied out after Run returns.
            long freeSpace = 0;
            var properties = Run("getting the server's configuration", () =>
            {
                try
                {
                    // Bytes are divided by 1024 * 1024 with integer division: 5,368,709,999 bytes
                    // gives 5120 MB.
                    freeSpace = new DriveInfo(Path.GetFullPath(BuildConstants.LocalDataPath)).AvailableFreeSpace / (1024 * 1024);
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
                {
                    // Only IO, argument and access errors are caught here, and the data folders
                    // are still returned with a free space of 0. Any other error leaves the lambda
                    // and becomes a fault.
                    _log.Warning(LogCategory, "The free space of the server's data drive could not be read. Details: {0}", ex.Message);
                }
                // AutogenerateBuildLog is sent as its ToString text.
                return new Dictionary<string, string>
                {
                    { "LocalDataPath", BuildConstants.LocalDataPath },
                    { "DataSharePath", BuildConstants.DataSharePath },
                    { "AutogenerateBuildLog", BuildConstants.AutogenerateBuildLog.ToString() }
                };
            });
            // Reached only when Run returns normally. If Run throws, the caller never reads the
            // out value.
            availableFreeSpaceInMegaBytes = freeSpace;
            return properties;
        }

        public bool TryGetEventById(Guid id, out EventDTO eventDto) => throw new NotSupportedException();

        public bool RemoteLicensesInstalled() => throw new NotSupportedException();

        public IList<ActivityDTO> GetActivityStream(Guid? entityId) => throw new NotSupportedException();

        public IList<LicenseDTO> GetLicenses() => throw new NotSupportedException();

        public LicenseDTO AddLicense(string serializedLicense) => throw new NotSupportedException();

        public void DeleteLicense(Guid id) => throw new NotSupportedException();

        public PageableEnumeration<EventDTO> GetEvents(Paging paging, bool includeWarnings) => throw new NotSupportedException();

        public PageableEnumeration<EventDTO> GetEventsForSource(Guid id, bool includeResolved, Paging paging, bool includeWarnings) => throw new NotSupportedException();

        public void ResolveEvent(Guid id) => throw new NotSupportedException();

        public void ClearEventLog(int exceptLastCount = 0) => throw new NotSupportedException();

        public EventDTO GetEventById(Guid id) => throw new NotSupportedException();

        public PropertyCollectorDTO UpdatePropertyCollector(PropertyCollectorDTO propertyCollectorDTO) => throw new NotSupportedException();

        public void LogError(string source, string errorMessage) => throw new NotSupportedException();

        public bool ScheduleMaintenance(DateTime datetime, string message) => throw new NotSupportedException();

        public void CancelMaintenance() => throw new NotSupportedException();

        public bool SetMaintenancePending(string message) => throw new NotSupportedException();

        public bool ActivateMaintenance(bool force) => throw new NotSupportedException();

        public ServerStartupRecordDTO GetCurrentInfo() => throw new NotSupportedException();

        public IList<ReportFileDetails> GetDetailsOfLatestDiagnosticsReports(Guid userId) => throw new NotSupportedException();

        public ReportFileDetails DownloadLatestDiagnosticsReport() => throw new NotSupportedException();

        public ReportFileDetails GenerateDiagnosticsReport(Guid userId) => throw new NotSupportedException();

        public Dictionary<string, string> GetServerPropertiesByNamespace(string @namespace) => throw new NotSupportedException();

        public GlobalBannerDTO GetGlobalBanner(string previousHash, bool firstLoad) => throw new NotSupportedException();

        /// <summary>
        /// Runs an operation after the permission check, logging an unexpected error, and hands any
        /// error back as a fault.
        /// </summary>
        private T Run<T>(string operation, Func<T> action, bool needsManageServer = true)
        {
            try
            {
                // Administrators skip the narrower check, and everyone else must pass
                // EnsureHasAllPermissions for ManageCIServer. An exception raised by the check is
                // caught below and sent as a fault like any other.
                if (needsManageServer && !_authorizationManager.HasAllPermissions("Administration.Administrator"))
                    _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
                return action();
            }
            catch (Exception ex)
            {
                // Expected exceptions are not logged. Unexpected ones are logged with the
                // operation text filling the message, such as "An error occurred while getting the
                // server properties".
                if (!(ex is ContinuaExpectedException))
                    _log.Error(LogCategory, "An error occurred while {0}. Details: {1}", operation, ex.ToDetailedString());
                // Every exception, expected or not, leaves as the fault from AsFault; the original
                // exception is not rethrown.
                throw ex.AsFault();
            }
        }
    }
}

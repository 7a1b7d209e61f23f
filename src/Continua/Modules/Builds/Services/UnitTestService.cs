/*
 * Offers shelving, un-shelving and shelve lookups for unit tests, plus unit test error messages,
 * on behalf of the current session. A test is identified either by an optional id or by its
 * assembly, namespace, fixture and build id, and each method passes these straight to the unit
 * test manager. The build manager is used only to load the build for the shelve-info lookup. Every
 * method logs exceptions that are not ContinuaExpectedException and rethrows all of them through
 * AsFault.
 */
using Continua.Membership;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.UnitTests;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using System;

namespace Continua.Modules.Builds.Services
{
    
    internal class UnitTestService : ServiceBase, IUnitTestService
    {
        private readonly ILogger _log;
        private readonly IUnitTestManager _unitTestManager;
        private readonly IBuildManager _buildManager;

        public UnitTestService(ISession session, ILogger log, IAuthorizationManager authorizationManager, IUnitTestManager unitTestManager, IBuildManager buildManager)
            : base(session, authorizationManager)
        {
            _unitTestManager = unitTestManager;
            _buildManager = buildManager;
            _log = log;
        }

        public bool ShelveUnitTest(ShelveUnitTestDTO shelvedDTO)
        {       
            try
            {
                // The current session user and DateTime.UtcNow are recorded as who shelved the
                // test and when, so callers cannot supply either value.
                var result = _unitTestManager.ShelveTest(shelvedDTO.Id, shelvedDTO.Fixture, shelvedDTO.Namespace,
                    shelvedDTO.AssemblyName, shelvedDTO.ShelveScope, shelvedDTO.ShelveFor, _session.CurrentUser,
                    DateTime.UtcNow, shelvedDTO.Comment, shelvedDTO.BuildId);

                // Success is reported only as whether the manager returned a non-null result. The
                // result itself is discarded.
                return result != null;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("UnitTest Service", "An error occurred while shelving unit test with id {0}. Details: {1}", shelvedDTO ?.Id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public bool UnShelveUnitTest(Guid? testid, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                // The manager's own result from un-shelving is not used.
                _unitTestManager.UnShelveUnitTest(testid, assembly, @namespace, fixture, buildId);

                // The returned flag is not whether this call succeeded. It reports whether the
                // build still has any shelved tests after the removal.
                return _unitTestManager.HasShelvedUnitTests(buildId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("UnitTest Service", "An error occurred while un-shelving unit test with id {0}. Details: {1}", testid, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public ShelveFor UnitTestShelvedFor(Guid? testid, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                return _unitTestManager.GetUnitTestShelveType(testid, assembly, @namespace, fixture, buildId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("UnitTest Service", "An error occurred while getting details of the scope that unit test with id {0} was shelved for. Details: {1}", testid, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public UnitTestShelveDTO GetShelveInfo(Guid? testid, string assembly, string @namespace, string fixture, int buildId)
        {
            try
            {
                // A null test id becomes Guid.Empty, because the lookup below takes a plain Guid.
                var id = Guid.Empty;
                if (testid.HasValue)
                    id = testid.Value;

                // The full build object is loaded and handed to the manager, not just its id. The
                // two true arguments go to GetBuildById unchanged.
                var build = _buildManager.GetBuildById(buildId, true, true);
                var info = _unitTestManager.GetShelveInfoForTest(id, assembly, @namespace, fixture, build);

                // The manager's shelve info is mapped to the DTO shape that is returned to
                // callers.
                return info.Map<UnitTestShelveDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("UnitTest Service", "An error occurred while getting shelving information for unit test with id {0}. Details: {1}", testid, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public UnitTestMessageDTO GetErrorMessageForUnitTest(Guid unitTestId)
        {
            try
            {
                // Unlike GetShelveInfo, the manager already returns a DTO here, so no mapping step
                // is needed.
                return _unitTestManager.GetErrorMessageForUnitTest(unitTestId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("UnitTest Service", "An error occurred while getting error message for unit test with id {0}. Details: {1}", unitTestId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }    
    }
}

/*
 * Declares the unit test operations for builds. Tests and metric totals are registered per stage,
 * then read back as paged lists or as assembly, namespace and fixture summaries filtered by search
 * criteria. Tests can be shelved and unshelved, checked for new failures and removed per stage.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using NHibernate.Criterion;
using Continua.Stepping.Common;
using Continua.Core.Entities;
using Continua.Variables;
using Continua.Shared;

namespace Continua.Modules.Builds.UnitTests;

public interface IUnitTestManager
{
    UnitTestMessageDTO GetErrorMessageForUnitTest(Guid testId);
    bool HasNewFailedUnitTests(int buildId);
    /// <summary>
    /// forceRecheckIfExists defaults to false.
    /// </summary>
    bool LegacyUnitTestsExist(bool forceRecheckIfExists = false);
    /// <summary>
    /// The caller sets isFirstCall to mark whether this is the first registration call.
    /// </summary>
    void RegisterUnitTests(int buildId, Guid stageId, IList<UnitTest> unitTests, IList<MetricTotalDTO> metrics, bool isFirstCall);
    void AddNewUnitTestMetrics(Stage stage, ISteppingLog logWriter);
    bool HasShelvedUnitTests(int buildId);
    IPageableEnumeration<UnitTestEntityBase> GetUnitTestsForBuild(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging);
    IPageableEnumeration<UnitTestSummary> GetUnitTestsAssemblySummaryForBuild(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging);
    /// <summary>
    /// The assembly summary and the plain list take a build id, while the namespace and fixture
    /// summaries take the Build entity.
    /// </summary>
    IPageableEnumeration<UnitTestSummary> GetUnitTestsNamespaceSummaryForBuild(Build build, UnitTestSearchCriteria searchCriteria, Paging paging);
    IPageableEnumeration<UnitTestSummary> GetUnitTestsFixtureSummaryForBuild(Build build, UnitTestSearchCriteria searchCriteria, Paging paging);
    /// <summary>
    /// The target is an optional test id plus fixture, namespace and assembly names, with a
    /// ShelveScope and ShelveFor, and the call records who shelved it, when and with what comment.
    /// </summary>
    UnitTestShelve ShelveTest(Guid? unitTestId, string fixture, string @namespace, string assembly, ShelveScope shelveScope, ShelveFor shelvedFor, User shelvedBy, DateTime shelvedOn, string comment, int buildId);
    /// <summary>
    /// The unshelve and shelve-type calls take the names in assembly, namespace, fixture order, the
    /// reverse of ShelveTest, so arguments must be passed by position with care.
    /// </summary>
    void UnShelveUnitTest(Guid? testid, string assembly, string @namespace, string fixture, int buildId);
    ShelveFor GetUnitTestShelveType(Guid? testid, string assembly, string @namespace, string fixture, int buildId);
    UnitTestShelve GetShelveInfoForTest(Guid testId, string assembly, string testNs, string fixture, Build build);
    IList<UnitTestShelve> GetShelveInfoForBuild(Build build);

    void RemoveUnitTests(Guid stageId, int buildId);
}

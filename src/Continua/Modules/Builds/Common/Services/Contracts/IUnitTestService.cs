namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.ServiceModel;
    using Continua.Common.Services.Faults;
    using DataTransferObjects;
    using Enums;

    /// <summary>
    /// Contract interface for Unit test services.
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IUnitTestService
    {
        /// <summary>
        /// Marks an unittest to Ignore after a lot of checks like permissions, user etc..
        /// </summary>
        /// <param name="shelve">The shelve.</param>
        /// <returns>
        /// true: if test is shelved
        /// </returns>
        [OperationContract]
        bool ShelveUnitTest(ShelveUnitTestDTO shelve);

        /// <summary>
        /// Attempts to unshelve.
        /// </summary>
        /// <param name="testid">The test id.</param>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespace">The name space.</param>
        /// <param name="fixture">The fixture.</param>
        /// <param name="buildId">The build id.</param>
        /// <returns>true if successfull</returns>
        [OperationContract]
        bool UnShelveUnitTest(Guid? testid, string assembly, string @namespace, string fixture, int buildId);

        /// <summary>
        /// Returns 'WhenFixed' if test is automatically shelved, else returns 'Forever' if test is manually shelved, 
        /// else returns 'None' if neither is true
        /// </summary>
        /// <param name="testid">The test id.</param>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespace">The name space.</param>
        /// <param name="fixture">The fixture.</param>
        /// <param name="buildId">The buildID</param>
        /// <returns>ShelveFor</returns>
        [OperationContract]
        ShelveFor UnitTestShelvedFor(Guid? testid, string assembly, string @namespace, string fixture, int buildId);

        /// <summary>
        /// Gets information about a shelved test
        /// </summary>
        /// <returns>
        /// unitTestShelveDto of the Shelved Unit Test
        /// </returns>
        [OperationContract]
        UnitTestShelveDTO GetShelveInfo(Guid? testid, string assembly, string @namespace, string fixture, int buildId);

        /// <summary>
        /// Gets the error message for a unitTestId, if the test failed.
        /// If the test passed, return null.
        /// </summary>
        /// <param name="unitTestId">The ID of the unit test result.</param>
        /// <returns>The message DTO for a failed test, otherwise, return null.</returns>
        [OperationContract]
        UnitTestMessageDTO GetErrorMessageForUnitTest(Guid unitTestId);
    }
}

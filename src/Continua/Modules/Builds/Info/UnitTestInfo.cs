using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using System;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IUnitTestInfo"/>.
    /// </summary>
    public class UnitTestInfo
        : IUnitTestInfo, IUnitTestInfoAsDTO
    {
        #region Fields
        private int? _testHash;
        private int? _fixtureHash;
        private int? _namespaceHash;
        /// <summary>
        /// Blank names are replaced with this text, so hashes and FullName never see null or
        /// whitespace parts.
        /// </summary>
        private const string _notSpecified = "(not specified)";
        private readonly int? _firstFailedBuildId;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="UnitTestInfo"/> class.
        /// </summary>
        public UnitTestInfo(Guid configurationId, int buildId, Guid stageId, string assemblyName, string testNamespace, 
                string testFixture, string testName, bool testSuccess, string testResult, string messages, string stackTrace, bool testExecuted, 
                decimal testTime, bool shelved)
        {
            ConfigurationId = configurationId;
            StageId = stageId;
            BuildId = buildId;
            AssemblyName = string.IsNullOrWhiteSpace(assemblyName) ? _notSpecified : assemblyName;
            Fixture = string.IsNullOrWhiteSpace(testFixture) ? _notSpecified : testFixture;
            Namespace = string.IsNullOrWhiteSpace(testNamespace) ? _notSpecified : testNamespace;
            Name = string.IsNullOrWhiteSpace(testName) ? _notSpecified : testName;
            Success = testSuccess;
            Result = testResult;
            Messages = messages;
            StackTrace = stackTrace;
            Executed = testExecuted;
            TestTime = testTime;
            // No constructor sets Id, TestResultChanged or IsNew, so they keep their defaults.
            _firstFailedBuildId = null;
            FirstFailedBuildVersion = null;
            Shelved = shelved;
        }

        public UnitTestDTO AsDTO
        {
            // Messages, StackTrace and FirstFailedBuild fields are not passed to the dto.
            get { return new UnitTestDTO(ConfigurationId, BuildId, StageId, AssemblyName, Namespace, Fixture, Name, Success, Result, Executed, TestTime, Shelved); }
        }
        #endregion

        #region IUnitTestInfo Members
        public Guid Id { get; }
        /// <summary>
        /// A hash of the AssemblyName, Namespace, Fixture and TestName
        /// </summary>
        public int TestHash
        {
            // Computed once and cached; the inputs are get-only, so the cache cannot go stale.
            get
            {
                if (!_testHash.HasValue)
                {
                    _testHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace, Fixture, Name);
                }

                return _testHash.Value;
            }
        }
        /// <summary>
        /// A hash of the AssemblyName, Namespace and Fixture
        /// </summary>
        public int FixtureHash
        {
            get
            {
                if (!_fixtureHash.HasValue)
                {
                    _fixtureHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace, Fixture);
                }

                return _fixtureHash.Value;
            }
        }
        /// <summary>
        /// A hash of the AssemblyName and Namespace
        /// </summary>
        public int NamespaceHash
        {
            get
            {
                if (!_namespaceHash.HasValue)
                {
                    _namespaceHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace);
                }

                return _namespaceHash.Value;
            }
        }

        public int BuildId { get; }

        public Guid ConfigurationId { get; }

        public Guid StageId { get; }

        public string AssemblyName { get; }

        public string Namespace { get; }

        public string Fixture { get; }

        /// <summary>
        /// The name of the unit test.  You can use the <see cref="FullName"/> if you wish to concatenate the <see cref="Namespace"/>, <see cref="Fixture"/> 
        /// and <see cref="Name"/> into a name that is similar to the relative path of a .cs file.
        /// </summary>
        public string Name { get; }

        public bool Success { get; }

        public string Result { get; }

        public string Messages { get; }

        public string StackTrace { get; }

        public bool Executed { get; }

        public decimal TestTime { get; }

        public bool TestResultChanged { get; }

        public bool IsNew { get; }

        public int? FirstFailedBuildId
        {
            get { return _firstFailedBuildId; }
        }

        public string FirstFailedBuildVersion { get; }

        public bool Shelved { get; }
        /// <summary>
        /// Full name of the unit test, including namespace and fixture name.
        /// </summary>
        public string FullName
        {
            // Uses the substituted names, e.g. "(not specified).Fixture.Test" when the namespace
            // was blank.
            get { return $"{Namespace}.{Fixture}.{Name}"; }
        }

        #endregion
    }

    public interface IUnitTestInfoAsDTO
    {
        UnitTestDTO AsDTO { get; }
    }
}

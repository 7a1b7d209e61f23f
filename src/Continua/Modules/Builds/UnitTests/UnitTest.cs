using System;

namespace Continua.Modules.Builds.UnitTests
{
    /// <summary>
    /// A unit test result of a build stage. The message and stack trace are kept apart in a
    /// UnitTestMessage; HasMessage says whether there is one.
    /// </summary>
    public class UnitTest : UnitTestEntityBase
    {
        public UnitTest()
        {
        }

        public UnitTest(Guid configurationId, Guid stageId, int buildId, string assemblyName, string @namespace, string fixture, string name, bool success,
            string result, string message, string stackTrace, bool executed, decimal testTime, bool shelved)
        {
            ConfigurationId = configurationId;
            StageId = stageId;
            BuildId = buildId;
            AssemblyName = assemblyName;
            Namespace = @namespace;
            Fixture = fixture;
            Name = name;
            Success = success;
            Result = result;
            Message = message;
            StackTrace = stackTrace;
            Executed = executed;
            TestTime = testTime;
            Shelved = shelved;
            HasMessage = !string.IsNullOrEmpty(message) || !string.IsNullOrEmpty(stackTrace);
        }

        public virtual bool HasMessage { get; set; }

        /// <summary>
        /// Not stored with the test: written to a UnitTestMessage when the test is registered.
        /// </summary>
        public virtual string Message { get; set; }

        public virtual string StackTrace { get; set; }
    }
}

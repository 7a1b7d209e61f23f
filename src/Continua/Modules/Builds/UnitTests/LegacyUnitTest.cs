/*
 * Adds free-text message and stack-trace properties to the shared unit test record.
 */
namespace Continua.Modules.Builds.UnitTests
{
    public class LegacyUnitTest : UnitTestEntityBase
    {
        public LegacyUnitTest()
        {
        }

        public virtual string Message { get; set; }
        public virtual string StackTrace { get; set; }
    }
}

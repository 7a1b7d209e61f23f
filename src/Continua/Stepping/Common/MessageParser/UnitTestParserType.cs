// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common.MessageParser
{
    /// <summary>
    /// Which unit test report format to parse; None and Unsupported mean no parsing.
    /// </summary>
    public enum UnitTestParserType
    {
        None,
        Unsupported,
        JUnit,
        MSTest,
        NUnit,
        XUnit,
        /// <summary>
        /// A parser type that cannot be imported through a service message.
        /// </summary>
        Vsts2015TrxFile
    }
}

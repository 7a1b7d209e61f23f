/*
 * During XML deserialization, maps an ErrorInfo element to its Message and StackTrace child
 * elements, each left null when absent.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class ErrorInfo
    {
        #region Public Properties

        [XmlElement("Message")]
        public MSTestMessage Message { get; set; }

        [XmlElement("StackTrace")]
        public StackTrace StackTrace { get; set; }

        #endregion Public Properties
    }
}

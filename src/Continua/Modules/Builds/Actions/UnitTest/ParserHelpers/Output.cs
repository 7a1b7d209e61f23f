/*
 * Deserializes an output element, exposing its ErrorInfo child, or null when there is none.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class Output
    {
        #region Public Properties

        [XmlElement("ErrorInfo")]
        public ErrorInfo ErrorInfo { get; set; }

        #endregion Public Properties
    }
}

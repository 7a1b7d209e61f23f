/*
 * Deserializes a result summary, exposing its Counters child element, which is null when that
 * child is missing.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class ResultSummary
    {
        #region Properties

        [XmlElement("Counters")]
        public Counters Counters { get; set; }

        #endregion Properties
    }
}

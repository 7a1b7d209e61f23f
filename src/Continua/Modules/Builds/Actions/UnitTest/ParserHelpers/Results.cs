/*
 * Collects every UnitTestResult element under the results node into a list during XML
 * deserialization, keeping document order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class Results
    {
        #region Public Properties

        [XmlElement("UnitTestResult")]
        public List<UnitTestResult> UnitTestResults { get; set; }

        #endregion Public Properties
    }
}

/*
 * Gathers each UnitTest child element of the test definitions node into a list during XML
 * deserialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class TestDefinition
    {
        #region Public Properties

        [XmlElement("UnitTest")]
        public List<UnitTest> UnitTest { get; set; }

        #endregion Public Properties
    }
}

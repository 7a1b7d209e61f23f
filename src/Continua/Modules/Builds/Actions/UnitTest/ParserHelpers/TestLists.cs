/*
 * Collects the TestList elements under the test lists node into a list during XML deserialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class TestLists
    {
        #region Public Properties

        [XmlElement("TestList")]
        public List<TestList> TestListsList { get; set; }

        #endregion Public Properties
    }
}

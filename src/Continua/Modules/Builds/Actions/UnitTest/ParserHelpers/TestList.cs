/*
 * Reads a test list's name and id attributes; the id stays Guid.Empty when the attribute is
 * absent.
 */
using System;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class TestList
    {
        #region Properties

        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("id")]
        public Guid Id = Guid.Empty;

        #endregion Properties
    }
}

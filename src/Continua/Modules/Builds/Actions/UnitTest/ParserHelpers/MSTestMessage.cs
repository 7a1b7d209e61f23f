/*
 * Captures the text content of a Message element as a single string.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class MSTestMessage
    {
        #region Public Properties

        [XmlText]
        public string MessageOutput;

        #endregion Public Properties
    }
}

/*
 * Captures the text content of a StackTrace element as a single string.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class StackTrace
    {
        #region Public Properties

        [XmlText]
        public string StackTraceOutput;


        #endregion Public Properties
    }
}

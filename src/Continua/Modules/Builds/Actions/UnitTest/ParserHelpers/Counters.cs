/*
 * Receives the counter attributes of a results summary through XML serialization, with one public
 * field for each attribute name given in its XmlAttribute.
 */
using System.Xml.Serialization;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class Counters
    {
        #region Properties

        /// <summary>
        /// Every counter starts at -1 and keeps that value when its attribute is missing from the
        /// XML, so -1 marks an absent count while 0 is a count actually read from the file.
        /// </summary>
        [XmlAttribute("total")]
        public int Total = -1;

        [XmlAttribute("executed")]
        public int Executed = -1;

        [XmlAttribute("passed")]
        public int Passed = -1;

        [XmlAttribute("error")]
        public int Error = -1;

        [XmlAttribute("failed")]
        public int Failed = -1;

        [XmlAttribute("timeout")]
        public int Timeout = -1;

        [XmlAttribute("aborted")]
        public int Aborted = -1;

        [XmlAttribute("inconclusive")]
        public int Inconclusive = -1;

        [XmlAttribute("passedButRunAborted")]
        public int PassedButRunAborted = -1;

        [XmlAttribute("notRunnable")]
        public int NotRunnable = -1;

        [XmlAttribute("notExecuted")]
        public int NotExecuted = -1;

        [XmlAttribute("disconnected")]
        public int Disconnected = -1;

        [XmlAttribute("warning")]
        public int Warning = -1;

        [XmlAttribute("completed")]
        public int Completed = -1;

        [XmlAttribute("inProgress")]
        public int InProgress = -1;

        [XmlAttribute("pending")]
        public int Pending = -1;

        #endregion Properties
    }
}

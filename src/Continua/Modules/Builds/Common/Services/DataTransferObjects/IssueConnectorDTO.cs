/*
 * Describes an issue connector by id, name, server URL and a regular expression, each carrying a
 * Description attribute.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The contract name is IssueConnector rather than the class name, so serialized data uses that
    /// name, and changing it changes the wire format.
    /// </summary>
    [DataContract(Name = "IssueConnector")]
    public class IssueConnectorDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        [Description("Unique id for issue connector")]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        [Description("Name of issue connector")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        [Description("URL of issue tracking server")]
        public string ServerURL { get; set; }

        /// <summary>
        /// The pattern is held as a string, and nothing here compiles or validates it.
        /// </summary>
        [DataMember(Order = 4)]
        [Description("Regular expression used to find issue ID in changeset comment")]
        public string Regex { get; set; }
    }
}

using Continua.Modules.Builds.Enums;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// The DataMember orders fix the serialised member order. Changing them alters the wire format.
    /// </summary>
    [DataContract]
    public class ChangesetIdentifier
    {
        /// <summary>
        /// Parameterless constructor for serialisation. Type keeps its default value and Value
        /// stays null.
        /// </summary>
        public ChangesetIdentifier()
        {
        }

        public ChangesetIdentifier(ChangesetIdentifierType type, string value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Type of the changeset identifier
        /// </summary>
        [DataMember(Order = 1)]
        public ChangesetIdentifierType Type { get; set; }

        /// <summary>
        /// Value of the changeset identifier.
        /// </summary>
        [DataMember(Order = 2)]
        public string Value { get; set; }
    }
}

/*
 * Describes an extension with its assembly, version, name, author, description, status text, error
 * text and extension kind. All of these are serialized members in a fixed order, and the class
 * adds no behaviour of its own.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ExtensionInfoDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        public string Assembly { get; set; }

        [DataMember(Order = 2)]
        public string Version { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string Author { get; set; }

        [DataMember(Order = 5)]
        public string Description { get; set; }

        [DataMember(Order = 6)]
        public string Status { get; set; }

        [DataMember(Order = 7)]
        public string Error { get; set; }

        [DataMember(Order = 8)]
        public ExtType ExtensionType { get; set; }
    }
}

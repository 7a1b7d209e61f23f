/*
 * Carries a diagnostic's id, name and result text. The class itself carries no DataContract
 * attribute.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class DiagnosticDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Result { get; set; }
    }
}

/*
 * Carries one plug-in setting as a name and value string pair in an ordered data contract, with
 * helpers for display and copying.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Plugins.DTO
{
    [DataContract( Name = "PlugInProperty" )]
    [SuppressMessage( "Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Property" )]
    public class PlugInPropertyDTO : DataTransferObject 
    {
        public PlugInPropertyDTO()
        {

        }

        public PlugInPropertyDTO(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The name of the property.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember( Order = 2 )]
        public string Value { get; set; }

        /// <summary>
        /// Uses the current culture, so Name "Path" and Value "out" give "Path: out", and a null
        /// member renders as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}: {1}", Name, Value);
        }

        /// <summary>
        /// Both members are strings, so passing them to the constructor is a complete copy.
        /// </summary>
        public override object Clone()
        {
            return new PlugInPropertyDTO(Name, Value);
        }
    }
}
